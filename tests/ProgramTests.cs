using System;
using System.IO;
using Xunit;

namespace CIUFirmwareTool.Tests
{
    /// <summary>
    /// Runs the built tool the way a user does, against stand-in CIUs in a temporary folder.
    /// </summary>
    public class ProgramTests
    {
        private const String Ip = "127.0.0.1";

        /// <summary>
        /// A CIU with channel card 1, DDS LO card 1 on channel 1 and DDS LO card 3 on channel 2
        /// only, and the firmware file f.fw.
        /// </summary>
        private static ToolRun CiuWithCards()
        {
            var run = new ToolRun();
            run.Card(Ip, "channel-1");
            // Parses as LO card Id 1 on Channel 1, with ddssource added to SupportedLO.
            run.Card(Ip, "lo-1-1-ddssource");
            // Card 3 exists only on channel 2. The test expecting "Failed to find LO Card 3."
            // relies on this card.
            run.Card(Ip, "lo-3-2-ddssource");
            // Written at the root of the working folder, so -firmware=f.fw resolves against the
            // tool's working directory.
            run.Firmware("f.fw");
            return run;
        }

        //
        // Jobs
        //

        [Fact]
        public void ChannelCardFieldImageIsFlashedOnTheSelectedCard()
        {
            using (var run = new ToolRun())
            {
                // Channel card 1 exists too, so the Images check shows that only the selected card
                // 2 received an image.
                run.Card(Ip, "channel-1");
                var card = run.Card(Ip, "channel-2");
                var firmware = run.Firmware("field-image.fw");

                var result = run.Run("-ip=" + Ip + " -channelCard=2 -firmware=field-image.fw");

                Assert.Equal(0, result.ExitCode);
                Assert.Contains("Firmware update complete", result.Output);
                // Images lists every .bit under ciu, so this proves exactly one image was written,
                // named field.bit as UpdateFPGA picks when fieldImage is true.
                Assert.Equal(new[] { Path.Combine(card, "field.bit") }, run.Images());
                // Firmware returns random bytes, so equal contents prove the image was copied from
                // this very file.
                Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(card, "field.bit")));
            }
        }

        /// <summary>
        /// Each row types keys at the golden-image confirmation. "xY" is expected to continue and
        /// exit with 0, and "N" to abort with 100 and write nothing.
        /// </summary>
        [Theory]
        [InlineData("xY", 0, "Continuing with update of golden image")]
        [InlineData("N", 100, "Aborted update at user's request")]
        public void ChannelCardGoldenImageIsFlashedOnlyWhenConfirmed(String keys, Int32 exitCode, String message)
        {
            using (var run = new ToolRun())
            {
                var card = run.Card(Ip, "channel-1");
                var firmware = run.Firmware("golden.fw");

                // Passing keys makes ToolRun run the tool under a pseudo-terminal, where
                // Console.ReadKey can read them.
                var result = run.Run("-ip=" + Ip + " -channelCard=1 -goldenImage -firmware=golden.fw", keys);

                Assert.Equal(exitCode, result.ExitCode);
                Assert.Contains(message, result.Output);
                if (0 == exitCode)
                {
                    Assert.Equal(new[] { Path.Combine(card, "golden.bit") }, run.Images());
                    Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(card, "golden.bit")));
                }
                else
                {
                    Assert.Empty(run.Images());
                }
            }
        }

        [Fact]
        public void DdsCardCarrierAndSlugAreFlashedOnlyOnADds()
        {
            using (var run = new ToolRun())
            {
                var dds = run.Card(Ip, "lo-1-1-ddssource");
                var notDds = run.Card(Ip, "lo-2-1");
                var firmware = run.Firmware("dds.fw");

                Assert.Equal(0, run.Run("-ip=" + Ip + " -ddsCard=1 -carrier -firmware=dds.fw").ExitCode);
                // Both runs target the same card and leave carrier.bit and slug.bit side by side,
                // since LoCard.UpdateFirmware picks the name by board.
                Assert.Equal(0, run.Run("-ip=" + Ip + " -ddsCard=1 -slug -firmware=dds.fw").ExitCode);
                var result = run.Run("-ip=" + Ip + " -ddsCard=2 -carrier -firmware=dds.fw");

                Assert.Equal(100, result.ExitCode);
                Assert.Contains("LO Card 2 is not a DDS", result.Output);
                Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(dds, "carrier.bit")));
                Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(dds, "slug.bit")));
                // GetFiles covers every file, not only .bit ones, so nothing at all may have been
                // written for the non-DDS card.
                Assert.Empty(Directory.GetFiles(notDds));
            }
        }

        [Fact]
        public void NoArgumentsUpdatesTheBuiltInDdsCarrier()
        {
            using (var run = new ToolRun())
            {
                var card = run.Card("10.168.0.90", "lo-1-1-ddssource");
                // The firmware sits in nested folders under the working folder.
                // FirmwareImage.Write turns backslashes into separators, so a path given with
                // backslashes also finds this file.
                var firmware = run.Firmware(Path.Combine("Firmware", "5D", "Lo_Carrier_Playground202_Prod.bit"));

                var result = run.Run("");

                Assert.Equal(0, result.ExitCode);
                Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(card, "carrier.bit")));
            }
        }

        //
        // Argument checks: each valid set below is spoilt by one switch
        //

        [Theory]
        [InlineData("-ip=127.0.0.1 -channelCard=1 -firmware=f.fw -verbose", "Unknown argument -verbose")]
        [InlineData("-ip=127.0.0.1 -channelCard=one -firmware=f.fw", "Argument supposed to be integer - -channelCard=one")]
        [InlineData("-ip=ciu -channelCard=1 -firmware=f.fw", "Argument supposed to be IP address - -ip=ciu")]
        [InlineData("-ip=127.0.0.1 -firmware=f.fw", "Expected a Channel Card or DDS card to be specified!")]
        [InlineData("-ip=127.0.0.1 -channelCard=1 -ddsCard=1 -carrier -firmware=f.fw", "Expected a Channel Card OR a DDS card to be specified!")]
        [InlineData("-channelCard=1 -firmware=f.fw", "Expected an IPAddress to be specified!")]
        [InlineData("-ip=127.0.0.1 -channelCard=1", "Expected a firmware path to be specified")]
        [InlineData("-ip=127.0.0.1 -ddsCard=1 -carrier -goldenImage -firmware=f.fw", "Golden image option not applicable")]
        [InlineData("-ip=127.0.0.1 -ddsCard=1 -firmware=f.fw", "DDS board not specified!")]
        [InlineData("-ip=127.0.0.1 -channelCard=1 -firmware=f.fw stray", "")]
        public void InvalidArgumentsAreRejectedBeforeAnyUpdate(String arguments, String message)
        {
            // CiuWithCards supplies a CIU and firmware that the valid form of each row could use,
            // so the rejection must come from the one spoiling switch.
            using (var run = CiuWithCards())
            {
                var result = run.Run(arguments);

                Assert.Equal(100, result.ExitCode);
                // The stray row passes an empty message, which every output starts with, so for
                // that row only the "Invalid arguments!" ending is checked.
                Assert.StartsWith(message, result.Output);
                Assert.EndsWith("Invalid arguments!" + Environment.NewLine, result.Output);
                Assert.Empty(run.Images());
            }
        }

        //
        // Failures
        //

        [Theory]
        [InlineData("-ip=127.0.0.2 -channelCard=1 -firmware=f.fw", "CIUException")]
        [InlineData("-ip=127.0.0.1 -channelCard=1 -firmware=missing.fw", "FlashException")]
        public void ExceptionsAreReportedWithExitCode100(String arguments, String exception)
        {
            using (var run = CiuWithCards())
            {
                var result = run.Run(arguments);

                Assert.Equal(100, result.ExitCode);
                Assert.Contains("Exception updating firmware: ", result.Output);
                Assert.Contains(exception, result.Output);
                Assert.Empty(run.Images());
            }
        }

        /// <summary>
        /// Row two names an LO id with no folder at all. Row three names card 3, which exists on
        /// channel 2 only, and expects a different message.
        /// </summary>
        [Theory]
        [InlineData("-channelCard=2", "Failed to detect Channel Card 2.")]
        [InlineData("-ddsCard=2 -carrier", "Failed to detect LO Card 2.")]
        [InlineData("-ddsCard=3 -carrier", "Failed to find LO Card 3.")]
        public void CardsThatNoCardMatchesAreReportedWithExitCode100(String card, String message)
        {
            using (var run = CiuWithCards())
            {
                // The card switches come after -firmware here, so these rows also run the tool
                // with a different switch order from the other tests.
                var result = run.Run("-ip=" + Ip + " -firmware=f.fw " + card);

                Assert.Equal(100, result.ExitCode);
                Assert.Contains(message, result.Output);
                Assert.Empty(run.Images());
            }
        }
    }
}
