/*
 * Builds the antidote's visible syringe as child primitives under the prefab's transform, in the
 * props layer. Mat makes each material, choosing HDRP/Lit when that shader exists and otherwise
 * copying a primitive's default material. Part creates one primitive, removes its collider and
 * places it. Build returns only the barrel's renderer to its caller.
 */
using UnityEngine;

namespace Infected
{
    // Syringe built out of primitives: a milky barrel with a green serum inside it. Local up is the
    // item's long axis.
    internal static class AntidoteModel
    {
        private const int PropsLayer = 6;

        internal static MeshRenderer Build(Transform parent)
        {
            // Only the serum has a non-black emission, so it is the only material that glows. Its
            // green value above 1 is an HDR intensity.
            var body = Mat(new Color(0.85f, 0.9f, 0.9f), Color.black, 0.9f);
            var serum = Mat(new Color(0.35f, 1f, 0.3f), new Color(0.6f, 2.2f, 0.4f), 0.6f);
            var metal = Mat(new Color(0.7f, 0.72f, 0.75f), Color.black, 0.8f);
            var plunger = Mat(new Color(0.12f, 0.12f, 0.12f), Color.black, 0.2f);

            // Unity's cylinder is 2 units tall and 1 unit wide, so a y scale of 0.1 spans -0.1 to
            // 0.1. The flange at 0.1 therefore sits on top of the barrel.
            var renderer = Part(parent, "Barrel", PrimitiveType.Cylinder, body,
                new Vector3(0f, 0f, 0f), new Vector3(0.05f, 0.1f, 0.05f));
            Part(parent, "Serum", PrimitiveType.Cylinder, serum,
                new Vector3(0f, -0.015f, 0f), new Vector3(0.042f, 0.08f, 0.042f));
            Part(parent, "Flange", PrimitiveType.Cylinder, metal,
                new Vector3(0f, 0.1f, 0f), new Vector3(0.1f, 0.005f, 0.03f));              // finger grips
            // Spans 0.09 to 0.17, with the thumb rest placed at its upper end.
            Part(parent, "Plunger", PrimitiveType.Cylinder, metal,
                new Vector3(0f, 0.13f, 0f), new Vector3(0.012f, 0.04f, 0.012f));
            Part(parent, "Thumb", PrimitiveType.Cylinder, plunger,
                new Vector3(0f, 0.17f, 0f), new Vector3(0.045f, 0.006f, 0.045f));
            Part(parent, "Hub", PrimitiveType.Cylinder, metal,
                new Vector3(0f, -0.11f, 0f), new Vector3(0.022f, 0.012f, 0.022f));
            // Spans -0.2 to -0.12, just below the hub, which spans -0.122 to -0.098.
            Part(parent, "Needle", PrimitiveType.Cylinder, metal,
                new Vector3(0f, -0.16f, 0f), new Vector3(0.004f, 0.04f, 0.004f));

            return renderer;
        }

        private static Material Mat(Color color, Color emission, float smoothness)
        {
            var shader = Shader.Find("HDRP/Lit");
            Material material;
            if (shader != null)
            {
                material = new Material(shader);
            }
            else
            {
                // Fall back to a copy of the default material of a primitive.
                var source = GameObject.CreatePrimitive(PrimitiveType.Cube);
                material = new Material(source.GetComponent<Renderer>().sharedMaterial);
                Object.Destroy(source);
            }
            // Both colour names are set so the colour applies under either shader path.
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
            material.SetFloat("_Smoothness", smoothness);
            // Colors with no positive component, such as Color.black, skip emission entirely.
            if (emission.maxColorComponent > 0f)
            {
                material.SetColor("_EmissiveColor", emission);
                material.SetFloat("_EmissiveExposureWeight", 0f);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        private static MeshRenderer Part(Transform parent, string name, PrimitiveType type, Material mat,
            Vector3 localPosition, Vector3 localScale)
        {
            var part = GameObject.CreatePrimitive(type);
            // Removed immediately so the parts add no physics of their own. The prefab's box
            // collider and scan node collider handle that.
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.name = name;
            part.layer = PropsLayer;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            return renderer;
        }
    }
}
