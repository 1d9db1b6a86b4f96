using System;

namespace JallaLix.App
{
    /// <summary>Outcome of an SDx NET connect plan; the default is the openable one.</summary>
    public enum SdxNetConnectResult
    {
        MappedInitTxRxAllowed = 0,
        BlockedInvalidInit
    }

    /// <summary>The mapped init profile of an SDx NET definition, as Connect ECU uses it.</summary>
    public sealed class SdxNetConnectPlan
    {
        public SdxNetConnectResult Result;
        public bool TxAllowed;
        public string Log;
        public string ProtocolText;
        public string StartDiagnosticSession;
        public int Baudrate;
        public int Addressword;
        public int TesterAdr;
        public int Keyport;
    }

    public static class SdxNetConnectHandler
    {
        /// <summary>True when protocol family, J2534 transport, source folder or mapping status names SDx NET.</summary>
        public static bool IsSdxNet(EcuDefinition def)
        {
            if (def == null) return false;
            string markers = ((def.protocol == null ? null : def.protocol.family) + "|" + (def.j2534 == null ? null : def.j2534.transport) + "|"
                + (def.sourceMap == null ? null : def.sourceMap.folder) + "|" + def.mappingStatus).ToUpperInvariant().Replace("_", string.Empty).Replace(".", string.Empty).Replace(" ", string.Empty);
            return markers.Contains("SDXNET");
        }

        /// <summary>
        /// Takes baud and init address from the j2534 block, else from the protocol block. Both
        /// must be present and non-zero, or the plan is blocked; only a real connect may send.
        /// </summary>
        public static SdxNetConnectPlan BuildPlan(EcuDefinition def, string vehicle, string ecu, bool simulation)
        {
            SdxNetConnectPlan plan = new SdxNetConnectPlan();
            plan.ProtocolText = def == null || def.protocol == null ? null : def.protocol.family;
            plan.Baudrate = def == null ? 0 : def.j2534 != null && def.j2534.baud > 0 ? def.j2534.baud : def.protocol == null ? 0 : def.protocol.baud;
            plan.Addressword = Address(def == null || def.j2534 == null ? null : def.j2534.slowInitAddress);
            if (plan.Addressword == 0) plan.Addressword = Address(def == null || def.protocol == null ? null : def.protocol.address);
            plan.TesterAdr = 0xF1;
            plan.StartDiagnosticSession = string.Empty;
            plan.Result = plan.Baudrate > 0 && plan.Addressword > 0 ? SdxNetConnectResult.MappedInitTxRxAllowed : SdxNetConnectResult.BlockedInvalidInit;
            plan.TxAllowed = !simulation && plan.Result == SdxNetConnectResult.MappedInitTxRxAllowed;
            plan.Log = "SDx plan " + (vehicle ?? string.Empty) + " / " + (ecu ?? string.Empty) + ": protocol=" + (plan.ProtocolText ?? "<unknown>")
                + " baud=" + plan.Baudrate + " addressword=0x" + plan.Addressword.ToString("X2") + " result=" + plan.Result + (simulation ? " (simulation)" : string.Empty);
            return plan;
        }

        private static int Address(object value)
        {
            int n;
            return Backend.TryParseId(value, out n) ? n : 0;
        }
    }
}
