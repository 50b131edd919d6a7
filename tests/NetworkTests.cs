/*
 * Exercises rune casts replicated between two peers; the host's /peer lines join a second peer and
 * send RPCs and ZDO state in its name. Missile is a format string for an AncientRunes.v1 RPC whose
 * placeholders vary the second int, the first id and the first vector. The tests use it to build
 * accepted, misowned and repeated packets. A local cast is read back from the peer's 'received'
 * line and parsed with ZPackage.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Job 37: casts replicated between peers (a second peer played by the host's /peer lines).</summary>
    public class NetworkTests
    {
        /// <summary>
        /// {0} fills the second int, {1} the first id field and {2} the first vector; the rest of
        /// the packet stays fixed.
        /// </summary>
        const string Missile = "/peer rpc AncientRunes.v1 i:1 i:{0} i:1 id:{1} v:{2} v:0,0,1 id:none f:0 i:0\n";

        [Fact]
        public void CastFromAnotherPeerBuildsItsReplicaAndLocalCastsReachThePeer()
        {
            // The joined peer sends a missile with sequence 1 as itself, which must build the
            // remote missile effect. A thunder rune is then given and cast locally so the host
            // sends it to the peer.
            var run = HostRun.Start("/play\n/peer join\n" + string.Format(Missile, 1, "peer", "3,1.5,0") + "/show\nrentenix_rune\n/look 0 1 4\n/key 1\n");
            Assert.Contains("ANCIENT_RUNES_NETWORK_READY v1", run.Output);
            Assert.Contains("SCREEN effect AncientRunes_RemoteMissile", run.Output);
            // The local thunder cast goes to the peer as kind 1 (version, sequence, kind lead the packet).
            var sent = Regex.Match(run.Output, "PEER 2000000002 received AncientRunes.v1: (\\S+)");
            ZPackage packet = new ZPackage(sent.Groups[1].Value).ReadPackage();
            Assert.Equal(1, packet.ReadInt());
            // The second int, the sequence, is skipped; only the version and the kind are checked,
            // both 1.
            packet.ReadInt();
            Assert.Equal(1, packet.ReadInt());
        }

        [Fact]
        public void PacketsFailingOwnerOrSequenceAndBadPacketsOrStatesAreRejected()
        {
            // Same layout as Missile but with 8 in the third int, fixed vectors and 'local' in the
            // later id field.
            const string heal = "/peer rpc AncientRunes.v1 i:1 i:{0} i:8 id:{1} v:0,0,0 v:0,0,1 id:local f:0 i:0\n";
            var run = HostRun.Start("/play\n/peer join\n"
                + string.Format(heal, 1, "local") + "/show\n"        // the peer names a caster it does not own
                + string.Format(heal, 2, "peer")                      // its own player heals the player owned here
                + string.Format(Missile, 3, "peer", "3,1.5,0")
                + string.Format(Missile, 3, "peer", "3,1.5,5")        // same sequence again
                + "/show\n/peer rpc AncientRunes.v1 i:1\n/peer zdo AncientRunes.state.v1 i:1 b:0 i:99\n/wait 0.3\n");
            // This split keeps the text before the first /show at index 0: screens[1] follows the
            // first heal, and screens[2] follows the second heal and both missiles.
            string[] screens = run.Output.Split("SCREEN player");
            // The heal naming a caster the peer does not own leaves no status; the heal from the
            // peer's own player gives Blessing of Nature.
            Assert.Contains("SCREEN status -", screens[1]);
            Assert.Contains("SCREEN status Blessing of Nature", screens[2]);
            // Only one remote missile is built, because the second packet repeats sequence 3.
            Assert.Single(Regex.Matches(screens[2], "SCREEN effect AncientRunes_RemoteMissile"));
            // The bare RPC carrying one int is rejected as a packet, and the ZDO state carrying 99
            // is rejected for its chain count.
            Assert.Contains("ANCIENT_RUNES_PACKET_REJECTED", run.Output);
            Assert.Contains("ANCIENT_RUNES_STATE_REJECTED chain count", run.Output);
        }

        [Fact]
        public void NetworkSuiteRunsToItsVerdictInTheLab()
        {
            // The suite runs in the lab, so the lab root gets evidence and vfx folders and an
            // InnerCombustion vfx file before it starts; Suite adds -rentenix-gameplay-test and
            // sends no input.
            string game = HostRun.NewLabGameFolder(), lab = Path.GetDirectoryName(game);
            Directory.CreateDirectory(Path.Combine(lab, "evidence"));
            Directory.CreateDirectory(Path.Combine(lab, "vfx"));
            File.WriteAllText(Path.Combine(lab, "vfx", "InnerCombustion.json"), "{\"schema\":2,\"compose\":false,\"prefab\":\"vfx_Burning\"}");
            var run = HostRun.Suite(game, "-rentenix-network-test");
            // Exit code 0 and the pass line are the suite's verdict, and one named assertion line
            // is checked as well.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("NETWORK_ASSERT hit on a creature owned elsewhere is routed to its owner", run.Output);
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: network receiver test", run.Output);
        }
    }
}
