/*
 * Builds the infected rat at runtime from Unity primitives and synthesises its squeak clips in
 * code. Build makes a root object, hangs a body pivot with sphere parts under it, adds four leg
 * pivots and a five-link tail chain, and attaches a 3D AudioSource. It then passes the body, tail,
 * legs and audio source to the Rat component through Configure. Materials are cached by colour
 * pair in a static dictionary and share one looked-up shader. The three squeak clips are generated
 * on the first RandomSqueak call and reused after that.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Infected
{
    // The infected rat's appearance and voice. Everything is built from primitives and
    // synthesised audio, so the mod ships no model or sound files.
    internal static class RatModel
    {
        /// <summary>
        /// Assigned to the root and to every pivot and primitive created here, so the whole rat is
        /// on one layer.
        /// </summary>
        private const int EnemyLayer = 19;
        private const int SampleRate = 44100;

        /// <summary>
        /// Holds the result of Shader.Find; while the lookup fails it stays null, so the search is
        /// tried again for the next uncached material.
        /// </summary>
        private static Shader litShader;
        /// <summary>
        /// Keyed by the colour and emission strings, so each colour pair gets one shared material.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Null until the first RandomSqueak call fills it.
        /// </summary>
        private static AudioClip[] squeaks;

        // The body is a tree of pivot objects parented under the root, posed in local
        // space so the legs and the tail can be moved.
        internal static Rat Build(Vector3 position)
        {
            Material fur = GetMaterial(new Color(0.22f, 0.18f, 0.16f), Color.black);
            Material pink = GetMaterial(new Color(0.75f, 0.45f, 0.45f), Color.black);
            // The eye emission has components above 1, which makes them glow. The fur and pink
            // materials pass black, so GetMaterial leaves emission off for them.
            Material glow = GetMaterial(new Color(0.6f, 0f, 0f), new Color(4f, 0.1f, 0.05f));

            GameObject go = new GameObject("Infected Rat");
            go.layer = EnemyLayer;
            go.transform.position = position;
            // Gives each rat a random heading around the vertical axis.
            go.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            Transform body = Pivot(go.transform, "Body", Vector3.zero);
            Primitive(body, "Torso", PrimitiveType.Sphere, fur, new Vector3(0f, 0.12f, 0f), new Vector3(0.22f, 0.18f, 0.42f));
            Primitive(body, "Haunch", PrimitiveType.Sphere, fur, new Vector3(0f, 0.13f, -0.1f), new Vector3(0.25f, 0.21f, 0.25f));
            Primitive(body, "Head", PrimitiveType.Sphere, fur, new Vector3(0f, 0.15f, 0.23f), new Vector3(0.15f, 0.13f, 0.2f));
            Primitive(body, "Snout", PrimitiveType.Sphere, fur, new Vector3(0f, 0.13f, 0.33f), new Vector3(0.08f, 0.07f, 0.11f));
            Primitive(body, "Nose", PrimitiveType.Sphere, pink, new Vector3(0f, 0.135f, 0.385f), Vector3.one * 0.03f);
            Primitive(body, "EarL", PrimitiveType.Sphere, pink, new Vector3(-0.06f, 0.23f, 0.2f), new Vector3(0.08f, 0.08f, 0.02f));
            Primitive(body, "EarR", PrimitiveType.Sphere, pink, new Vector3(0.06f, 0.23f, 0.2f), new Vector3(0.08f, 0.08f, 0.02f));
            Primitive(body, "EyeL", PrimitiveType.Sphere, glow, new Vector3(-0.045f, 0.175f, 0.3f), Vector3.one * 0.03f);
            Primitive(body, "EyeR", PrimitiveType.Sphere, glow, new Vector3(0.045f, 0.175f, 0.3f), Vector3.one * 0.03f);

            // Hip positions with positive z at the head end: front left, front right, back left,
            // back right, matching the Leg0 to Leg3 names.
            Vector3[] hips = {
                new Vector3(-0.08f, 0.07f, 0.13f), new Vector3(0.08f, 0.07f, 0.13f),
                new Vector3(-0.09f, 0.07f, -0.12f), new Vector3(0.09f, 0.07f, -0.12f)
            };
            Transform[] legs = new Transform[4];
            for (int i = 0; i < legs.Length; i++)
            {
                // The foot hangs slightly below its leg pivot, so rotating the pivot swings the
                // foot.
                legs[i] = Pivot(body, "Leg" + i, hips[i]);
                Primitive(legs[i], "Foot", PrimitiveType.Sphere, pink,
                    new Vector3(0f, -0.045f, 0.01f), new Vector3(0.05f, 0.05f, 0.08f));
            }

            // A chain of pivots so the tail can be animated. Cylinders run along local Y,
            // hence the 90-degree rotation.
            Transform[] tail = new Transform[5];
            Transform tailParent = Pivot(body, "TailRoot", new Vector3(0f, 0.11f, -0.22f));
            for (int i = 0; i < tail.Length; i++)
            {
                // Link 0 sits at TailRoot, and each later link sits 0.11 behind its parent. That
                // equals the cylinder length (Unity's cylinder is 2 tall, times 0.055), so the
                // segments join end to end.
                tail[i] = Pivot(tailParent, "Tail" + i, i == 0 ? Vector3.zero : new Vector3(0f, 0f, -0.11f));
                // Tapers from root to tip: i=0 gives 0.03, i=2 gives t=0.5 and 0.021, i=4 gives
                // 0.012.
                float radius = Mathf.Lerp(0.03f, 0.012f, i / (float)(tail.Length - 1));
                Transform segment = Primitive(tail[i], "Segment", PrimitiveType.Cylinder, pink,
                    new Vector3(0f, 0f, -0.055f), new Vector3(radius, 0.055f, radius));
                segment.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // Each link becomes the parent of the next, so rotating one link also moves every
                // link behind it.
                tailParent = tail[i];
            }

            AudioSource audioSource = go.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Fully 3D sound that fades linearly to silence at 20 units, with Doppler pitch shift
            // turned off.
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = 1f;
            audioSource.maxDistance = 20f;
            audioSource.dopplerLevel = 0f;

            Rat rat = go.AddComponent<Rat>();
            rat.Configure(body, tail, legs, audioSource);
            return rat;
        }

        internal static AudioClip RandomSqueak()
        {
            if (squeaks == null)
            {
                // Three variants: a rising single chirp, a shorter rising triple chirp, and a
                // longer falling single chirp.
                squeaks = new[]
                {
                    MakeSqueak(3200f, 5200f, 0.13f, 1),
                    MakeSqueak(3800f, 4600f, 0.09f, 2),
                    MakeSqueak(4400f, 3000f, 0.18f, 1)
                };
            }
            // The integer Random.Range excludes its upper bound, so this picks index 0, 1 or 2.
            return squeaks[Random.Range(0, squeaks.Length)];
        }

        // High-pitched chirps with a little vibrato and harmonic from sine waves. There are
        // no samples in the mod, so the squeaks are generated the first time they are wanted.
        private static AudioClip MakeSqueak(float startHz, float endHz, float chirpSeconds, int extraChirps)
        {
            // For example, 0.13 s gives roughly 5733 samples, and the gap is 44100/20 = 2205
            // samples (0.05 s). With one extra chirp the total is about 2·5733 + 2205 samples.
            int chirpSamples = (int)(chirpSeconds * SampleRate);
            int gapSamples = SampleRate / 20;
            int total = chirpSamples * (extraChirps + 1) + gapSamples * extraChirps;
            float[] data = new float[total];

            for (int chirp = 0; chirp <= extraChirps; chirp++)
            {
                // Gap samples are never written, so they stay at the array's default of zero and
                // play as silence.
                int offset = chirp * (chirpSamples + gapSamples);
                // Phase is accumulated per sample rather than computed as frequency times time, so
                // the pitch sweep stays continuous. It restarts at zero for each chirp.
                float phase = 0f;
                for (int i = 0; i < chirpSamples; i++)
                {
                    float t = i / (float)chirpSamples;
                    // The vibrato adds ±250 Hz, and sin(t·60) runs about 9.5 cycles across one
                    // chirp.
                    float frequency = Mathf.Lerp(startHz, endHz, t) + Mathf.Sin(t * 60f) * 250f;
                    phase += 2f * Mathf.PI * frequency / SampleRate;
                    // A half-sine envelope that is zero at both ends of the chirp, so each chirp
                    // starts and stops without a click.
                    float envelope = Mathf.Sin(t * Mathf.PI);
                    // The fundamental and second-harmonic weights sum to 1, so the peak amplitude
                    // is 0.5.
                    data[offset + i] = (Mathf.Sin(phase) * 0.8f + Mathf.Sin(phase * 2f) * 0.2f) * envelope * 0.5f;
                }
            }

            // Mono and not streamed; the data is filled in immediately after creation.
            AudioClip clip = AudioClip.Create("RatSqueak", total, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static Material GetMaterial(Color color, Color emission)
        {
            // The key is the two Color.ToString results joined together.
            string key = color + emission.ToString();
            Material material;
            // The null check uses Unity's destroyed-object equality, so a material destroyed
            // elsewhere is rebuilt instead of returned.
            if (materials.TryGetValue(key, out material) && material != null)
            {
                return material;
            }

            if (litShader == null)
            {
                litShader = Shader.Find("HDRP/Lit");
            }
            if (litShader != null)
            {
                material = new Material(litShader);
            }
            else
            {
                // No shader found; borrow one from a throwaway primitive.
                GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Copies the cube's default material, so the fallback still has a usable shader.
                material = new Material(temp.GetComponent<Renderer>().sharedMaterial);
                Object.Destroy(temp);
            }

            material.name = "InfectedRat_" + materials.Count;
            // Sets both colour property names so the colour applies whether the HDRP or the
            // fallback shader is in use.
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
            material.SetFloat("_Smoothness", 0.2f);
            // Black emission skips this block, so non-glowing materials keep the shader's default
            // emission.
            if (emission.maxColorComponent > 0f)
            {
                material.SetColor("_EmissiveColor", emission);
                material.SetFloat("_EmissiveExposureWeight", 0f);
                material.EnableKeyword("_EMISSION");
            }

            materials[key] = material;
            return material;
        }

        private static Transform Pivot(Transform parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.layer = EnemyLayer;
            // Passing false keeps the local values, so the position set next is relative to the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private static Transform Primitive(Transform parent, string name, PrimitiveType type,
            Material material, Vector3 localPosition, Vector3 localScale)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider at once, so no rat part carries a collider.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            go.layer = EnemyLayer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return go.transform;
        }
    }
}
