/*
 * Checks that a connected client takes MaximoPorLado from the server and that this value then caps
 * the grid keys. The local value applies again once the active instance is the server, or after
 * leaving the world.
 */
using UnityEngine;
using Xunit;

namespace Weltalix.Tests
{
    public class SincroniaTestes : Cenario
    {
        [Fact]
        public void ClienteUsaOValorDoServidorDepoisDoPacote()
        {
            // The scene's ZNet is the server; both ends of the connection live in this process.
            var doServidor = new ZRpc();
            var doCliente = new ZRpc(doServidor);
            Plugin.MaximoPorLado.Value = 3;
            cena.Rede.OnNewConnection(new ZNetPeer(doServidor));
            // This change comes after the connection, so the client reading 3 later shows that the
            // server sent the value it held when the peer connected.
            Plugin.MaximoPorLado.Value = 10;

            ZNet cliente = Cena.Novo<ZNet>("ZNet do cliente");
            cliente.m_isServer = false;
            // Before its own connection, the client still reads the local value.
            Assert.Equal(10, Sincronia.Valor(Plugin.MaximoPorLado));
            cliente.OnNewConnection(new ZNetPeer(doCliente));
            Assert.Equal(3, Sincronia.Valor(Plugin.MaximoPorLado));
            ZInput.Press(KeyCode.LeftControl);
            for (int i = 0; i < 4; i++)
                Apertar(KeyCode.UpArrow);
            // Four presses stop at the server's limit of 3, not the local 10.
            Assert.Equal(3, Plugin.Linhas.Value);

            ZNet.instance = cena.Rede;
            Assert.Equal(10, Sincronia.Valor(Plugin.MaximoPorLado));

            // Leaving the world forgets the server's values.
            Object.Destroy(cliente);
            Cena.Novo<ZNet>("ZNet de outro mundo").m_isServer = false;
            Assert.Equal(10, Sincronia.Valor(Plugin.MaximoPorLado));
        }
    }
}
