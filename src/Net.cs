/*
 * Wraps Netcode's named custom messages for the mod. Handle records handlers by name,
 * OnLobbyStarted registers all of them with the current CustomMessagingManager, and OnLobbyEnded
 * unregisters them. Send and SendToClients copy a byte array into a temporary writer, sending
 * reliably and in order by default. ReadAll returns a received payload as bytes. FromHost is how
 * receivers check the sender.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace Infected
{
    // The mod's own channel over Netcode's custom messaging manager.
    internal static class Net
    {
        /// <summary>
        /// A name registered twice keeps only its last handler.
        /// </summary>
        private static readonly Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate> handlers
            = new Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate>();

        /// <summary>
        /// The manager the handlers are currently registered with. It prevents registering twice
        /// and tells OnLobbyEnded what to unregister.
        /// </summary>
        private static CustomMessagingManager registeredWith;

        internal static void Handle(string message, CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            handlers[message] = handler;
        }

        // ----- lifecycle -------------------------------------------------------------------------

        internal static void OnLobbyStarted()
        {
            var manager = NetworkManager.Singleton;
            // Returns early when there is no manager yet or when the handlers are already on this
            // one.
            if (manager == null || manager.CustomMessagingManager == null || manager.CustomMessagingManager == registeredWith)
                return;
            registeredWith = manager.CustomMessagingManager;
            foreach (var pair in handlers)
                registeredWith.RegisterNamedMessageHandler(pair.Key, pair.Value);
        }

        internal static void OnLobbyEnded()
        {
            if (registeredWith == null)
                return;
            try
            {
                foreach (var message in handlers.Keys)
                    registeredWith.UnregisterNamedMessageHandler(message);
            }
            catch (Exception)
            {
                // The manager is already torn down; there is nothing left to unregister.
            }
            // Cleared even when unregistering throws, so the next lobby's manager gets a fresh
            // registration.
            registeredWith = null;
        }

        // ----- transport -------------------------------------------------------------------------

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// True while Netcode is running as host or client, and false in a session that is offline
        /// or not started.
        /// </summary>
        internal static bool IsConnected => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

        // The server always has client id 0.
        internal static bool FromHost(ulong senderClientId) => senderClientId == 0;

        internal static void Send(string message, ulong clientId, byte[] payload, NetworkDelivery delivery)
        {
            // The writer is sized exactly to the payload, allocated from Temp, and disposed even
            // if sending throws.
            var writer = new FastBufferWriter(payload.Length, Allocator.Temp);
            try
            {
                writer.WriteBytesSafe(payload);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(message, clientId, writer, delivery);
            }
            finally
            {
                writer.Dispose();
            }
        }

        internal static void Send(string message, ulong clientId, byte[] payload) =>
            Send(message, clientId, payload, NetworkDelivery.ReliableSequenced);

        internal static void SendToClients(string message, byte[] payload, NetworkDelivery delivery)
        {
            var manager = NetworkManager.Singleton;
            // Only the server broadcasts. On a client this does nothing.
            if (manager == null || !manager.IsServer)
                return;
            foreach (var clientId in manager.ConnectedClientsIds)
                if (clientId != manager.LocalClientId)
                    Send(message, clientId, payload, delivery);
        }

        internal static void SendToClients(string message, byte[] payload) =>
            SendToClients(message, payload, NetworkDelivery.ReliableSequenced);

        internal static byte[] ReadAll(FastBufferReader reader)
        {
            // Returns null when nothing remains to read, which callers check before indexing.
            var remaining = reader.Length - reader.Position;
            if (remaining <= 0)
                return null;
            var payload = new byte[remaining];
            reader.ReadBytesSafe(ref payload, remaining);
            return payload;
        }
    }
}
