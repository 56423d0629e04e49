using System;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace WelvaNex {
    /// <summary>
    /// LabFusion integration, kept out of FlagMod.cs so the mod still loads
    /// without Fusion.
    /// </summary>
    public static class FlagNet {
        static bool _warned;

        /// <summary>Wire up the handler and the transport func hooks.</summary>
        public static void Register() {
            ModuleMessageManager.RegisterHandler<FlagMessage>();
            // These hooks stay unset until Register runs, which keeps FlagMod free of Fusion
            // types.
            Net.Online = () => NetworkInfo.HasServer;
            Net.LocalId = () => PlayerIDManager.LocalSmallID;
            Net.Send = Send;
        }

        static void Send(byte kind, byte owner, int id, bool pole,
                         string country, float[] p, bool reliable) {
            if (!NetworkInfo.HasServer) return;
            var d = new FlagData {
                Kind = kind, Owner = owner, Id = id,
                Pole = (byte)(pole ? 1 : 0), Country = country ?? "",
            };
            // Copies at most 12 floats: a shorter p leaves the tail zero, a longer one is cut,
            // e.g. 15 floats send only the first 12.
            Array.Copy(p, d.P, Math.Min(d.P.Length, p.Length));
            try {
                MessageRelay.RelayModule<FlagMessage, FlagData>(d,
                    reliable ? CommonMessageRoutes.ReliableToOtherClients
                             : CommonMessageRoutes.UnreliableToOtherClients);
            } catch (Exception e) {
                // Keep the log readable: warn once.
                if (_warned) return;
                // Set before logging so only the first failure is reported; later ones are dropped
                // silently.
                _warned = true;
                FlagMod.Instance?.LoggerInstance.Warning(
                    "Flag sync send failed (ignored): " + e.Message);
            }
        }
    }

    /// <summary>What goes on the wire: kind and owner for routing, the rest
    /// depends on the kind.</summary>
    public class FlagData : INetSerializable {
        public byte Kind;
        public byte Owner;
        public byte Pole;
        public int Id;
        public string Country = "";
        public float[] P = new float[Net.Floats];

        /// <summary>
        /// Null size because Country has variable length.
        /// </summary>
        public int? GetSize() => null;
        public void Serialize(INetSerializer s) {
            s.SerializeValue(ref Kind);
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Pole);
            s.SerializeValue(ref Id);
            s.SerializeValue(ref Country);
            // The reader walks P in a fixed count, so P must stay 12 floats on both ends; a
            // different length on one side shifts every later field.
            for (var i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
        }
    }

    /// <summary>Receiving end: relayed everyone-else messages.</summary>
    public class FlagMessage : ModuleMessageHandler {
        protected override void OnHandleMessage(ReceivedMessage received) {
            var d = received.ReadData<FlagData>();
            // Drops messages that carry the local player's own id as owner, so a relayed echo does
            // not apply a change twice.
            if (d.Owner == PlayerIDManager.LocalSmallID) return;
            FlagMod.OnNet(d.Kind, d.Owner, d.Id, d.Pole != 0, d.Country, d.P);
        }
    }
}
