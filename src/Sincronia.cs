using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace Weltalix
{
    /// <summary>Os valores do servidor para as opções sincronizadas, usados nos clientes.</summary>
    internal static class Sincronia
    {
        private const string Rpc = "Weltalix_Sincronia";
        /// <summary>The server's values, once a client has them; cleared when it leaves the world.</summary>
        private static readonly Dictionary<ConfigEntryBase, object> doServidor = new Dictionary<ConfigEntryBase, object>();

        // Sent and read in this order.
        private static ConfigEntryBase[] Sincronizadas => new ConfigEntryBase[]
        {
            Plugin.MostrarCrescimento, Plugin.MaximoPorLado, Plugin.EspacamentoExtra,
            Plugin.AnguloDaGrade, Plugin.Estilo, Plugin.Raio, Plugin.ColheitaAtiva
        };

        internal static float Raio => Valor(Plugin.Raio);
        internal static bool ColheitaAtiva => Valor(Plugin.ColheitaAtiva);

        /// <summary>
        /// The value in force: the local one on a server or with no network, the server's on a
        /// client that has received it.
        /// </summary>
        internal static T Valor<T>(ConfigEntry<T> opcao)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()
                || !doServidor.TryGetValue(opcao, out object valor))
                return opcao.Value;
            return (T)valor;
        }

        private static void Receber(ZRpc rpc, ZPackage pacote)
        {
            foreach (ConfigEntryBase opcao in Sincronizadas)
                doServidor[opcao] = TomlTypeConverter.ConvertToValue(pacote.ReadString(), opcao.SettingType);
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class AoConectar
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                peer.m_rpc.Register<ZPackage>(Rpc, Receber);
                if (!__instance.IsServer()) return;
                var pacote = new ZPackage();
                foreach (ConfigEntryBase opcao in Sincronizadas)
                    pacote.Write(opcao.GetSerializedValue());
                peer.m_rpc.Invoke(Rpc, pacote);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class AoSair
        {
            private static void Postfix() => doServidor.Clear();
        }
    }
}
