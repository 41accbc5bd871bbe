/*
 * Tests that player-facing text follows the chosen language: a configured language is used on the
 * host, an unconfigured one follows the game's current language on every click, and a server
 * always answers a remote peer in English or as a text key plus arguments. Localization.instance
 * is shared global state, so the test that changes it puts it back.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyvaRen.Tests;

public class TextTests
{
    [Fact]
    public void LinkOnHost_UkrainianByConfig_AutoFollowsGameLanguage()
    {
        using (var world = new World(config: "[Client]\nLanguage = Ukrainian\n"))
        {
            var smelter = world.Spawn("smelter", 0f);
            var chest = world.Spawn("piece_chest_wood", 4f);
            world.Run(1f);
            world.Link(smelter, chest);
            Assert.Equal("Скриню прив'язано як вхід (4 м)", world.LastShown);
        }
        // The game language is global, so it is saved here and restored in the finally block;
        // otherwise later tests would run in Ukrainian.
        var game = Localization.instance.m_language;
        // No config is passed, so the language is left to follow the game's setting, read again on
        // each click.
        var auto = new World();
        try
        {
            var smelter = auto.Spawn("smelter", 0f);
            Localization.instance.m_language = "Ukrainian";
            auto.Click(smelter, KeyCode.Mouse0);
            Assert.Equal("Прив'язка (вхід): тепер Alt+ЛКМ на скрині", auto.LastShown);
            Localization.instance.m_language = "English";
            auto.Click(smelter, KeyCode.Mouse0);
            Assert.Equal("Linking input: now Alt+LMB on a chest", auto.LastShown);
        }
        finally
        {
            Localization.instance.m_language = game;
            auto.Dispose();
        }
    }

    [Fact]
    public void RemotePeer_EnglishMessageOrTextKey_OtherProtocolGetsVersion()
    {
        // The server's own language is Ukrainian: what it formats for a peer is English all the same.
        using var world = new World(mode: "server", config: "[Client]\nLanguage = Ukrainian\n");
        const long peer = 901;
        ZNet.instance.AddPeer(peer, new Vector3(0f, 0f, -3f), 7);
        var smelter = World.Zdo(world.Spawn("smelter", 0f));
        var chest = World.Zdo(world.Spawn("piece_chest_wood", 4f));
        world.Run(1f);
        // Sends a link request as if from the peer, then checks that the newest call on the reply
        // RPC was addressed back to that peer.
        ZRoutedRpc.Call Ask(int protocol, int features, string reply)
        {
            ZRoutedRpc.instance.HandleRoutedRPC(peer, Net.RequestRpc,
                RemoteTests.Pkg(protocol, (int)LinkOp.Link, smelter.m_uid, chest.m_uid, (int)LinkRole.Output, features));
            var call = World.Sent(reply).Last();
            Assert.Equal(peer, call.Target);
            return call;
        }

        Assert.Equal("Chest linked as output (4 m)", Ask(Net.Protocol, 0, Net.MessageRpc).Args[0]);
        // The first Ask has already linked the chest, so this repeat gets the already-linked
        // reply, encoded as a key, an int and a role argument.
        var text = new ZPackage(((ZPackage)Ask(Net.Protocol, Net.TextFeature, Net.TextRpc).Args[0]).GetArray());
        Assert.Equal(("srv.already_linked", 1, "\u0001role.output"), (text.ReadString(), text.ReadInt(), text.ReadString()));
        // A peer on protocol 3 gets a plain English version-mismatch message even though it offers
        // TextFeature.
        Assert.Equal("Your CyvaRen version (protocol 3) does not match the server's (protocol 4); install the server's version",
            Ask(3, Net.TextFeature, Net.MessageRpc).Args[0]);
    }
}
