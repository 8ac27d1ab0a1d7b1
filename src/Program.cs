/*
 * Updates FPGA firmware on one card of a CIU unit from the command line. Main parses flags of the
 * form -name=value, checks them together, and passes a channel card to UpdateChannelCardFirmware
 * or an LO card to UpdateDDSCardFirmware. Each update method creates a CIU driver, connects to the
 * given address, enumerates the hardware, finds the card by id, flashes the file and then tears
 * down the device and the driver. No state is shared between methods; every failure path that sets
 * a result sets Environment.ExitCode to 100, and a clean run leaves it at 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Keysight.UXM.Platform.CIU;

namespace CIUFirmwareTool
{
    /// <summary>
    /// Stateless: every value a method needs arrives as a parameter from Main.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Flashes a channel card's FPGA, selecting it by BoardId; fieldImage is false only when
        /// -goldenImage was given, and the confirmation prompt in Main has then already been
        /// answered Y.
        /// </summary>
        private static void UpdateChannelCardFirmware(UInt16 channelCard, IPAddress ipAddress, String firmwarePath, Boolean fieldImage)
        {
            // Driver, library and card-lookup exceptions are all caught here, so a failed update
            // ends with exit code 100 instead of an unhandled crash.
            try
            {
                // Let's find out which version of CIUDriver is being used....
                var hardwareAssembly = AppDomain.CurrentDomain.GetAssemblies().Single(x => x.GetName().Name == "CIUDriver");
                if (null != hardwareAssembly)
                {
                    // The version printed is the file version of the loaded CIUDriver assembly,
                    // read from its location on disk. Single above throws unless exactly one
                    // loaded assembly has that name, and the generic handler then catches it.
                    var fileVersion = FileVersionInfo.GetVersionInfo(hardwareAssembly.Location);
                    Console.WriteLine("Creating CIU driver instance ({0})....", fileVersion.FileVersion);
                }
                else
                {
                    Console.WriteLine("Creating CIU driver instance....");
                }
                // The string passed here is the name this tool gives itself to the driver.
                ICIUDriver driver = new CIUDriver("CIUFirmwareUpdateTool");

                //
                // Connect to the CIU
                //
                Console.WriteLine("Connecting to CIU {0}....", ipAddress);
                // Opens the connection to the unit at ipAddress and returns the device that every
                // later step uses.
                var device = driver.CreateInstance(ipAddress);
                Console.WriteLine("Connected to CIU {0}.", ipAddress);

                // Need to enumerate the hardware....
                Console.WriteLine("Enumerating hardware....");
                // The card collections queried below are read only after this enumeration step.
                device.EnumerateHardware();
                Console.WriteLine("Enumerated hardware.");

                // A zero count means the id was not found. If two cards share the id, Single below
                // throws InvalidOperationException, which the generic handler turns into exit code
                // 100.
                if (device.ChannelCards.Where(x => x.BoardId == channelCard).Count() > 0)
                {
                    // Now get the specific channel card
                    var card = device.ChannelCards.Where(x => x.BoardId == channelCard).Single();
                    if (null != card)
                    {
                        //
                        // Update the firmware
                        //
                        Console.WriteLine("Updating firmware....");
                        var startTime = DateTime.Now;
                        // Elapsed time is measured with wall-clock DateTime.Now around this single
                        // call, and the TimeSpan difference is printed as is.
                        card.UpdateFPGA(firmwarePath, fieldImage);
                        var endTime = DateTime.Now;
                        Console.WriteLine("Firmware update complete in {0}", endTime - startTime);
                    }
                    else
                    {
                        Console.WriteLine("Failed to find Channel Card {0}.", channelCard);
                    }
                }
                else
                {
                    Console.WriteLine("Failed to detect Channel Card {0}.", channelCard);
                    // 100 is the one failure code this tool uses, in every branch and handler.
                    Environment.ExitCode = 100;
                }

                //
                // Clean up...
                //
                Console.WriteLine("Cleaning up....");
                // Order of teardown: the device is disposed, then detached from the driver, then
                // the driver is disposed.
                device.Dispose();
                driver.RemoveInstance(device);
                driver.Dispose();
            }
            catch (CIUException ex)
            {
                // Each of the three handlers prints the full exception text, including its stack
                // trace, and sets exit code 100.
                Console.WriteLine("Exception updating firmware: {0}", ex);
                Environment.ExitCode = 100;
            }
            catch (FlashException ex)
            {
                Console.WriteLine("Exception updating firmware: {0}", ex);
                Environment.ExitCode = 100;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception updating firmware: {0}", ex);
                Environment.ExitCode = 100;
            }
        }

        /// <summary>
        /// Flashes the DDS firmware of an LO card, using board to choose Carrier or Slug; Main
        /// never calls this with Unknown.
        /// </summary>
        private static void UpdateDDSCardFirmware(UInt16 ddsCard, IPAddress ipAddress, String firmwarePath, DDSFirmwareUpdate board)
        {
            try
            {
                // Let's find out which version of CIUDriver is being used....
                var hardwareAssembly = AppDomain.CurrentDomain.GetAssemblies().Single(x => x.GetName().Name == "CIUDriver");
                if (null != hardwareAssembly)
                {
                    var fileVersion = FileVersionInfo.GetVersionInfo(hardwareAssembly.Location);
                    Console.WriteLine("Creating CIU driver instance ({0})....", fileVersion.FileVersion);
                }
                else
                {
                    Console.WriteLine("Creating CIU driver instance....");
                }
                ICIUDriver driver = new CIUDriver("CIUFirmwareUpdateTool");

                //
                // Connect to the CIU
                //
                Console.WriteLine("Connecting to CIU {0}....", ipAddress);
                var device = driver.CreateInstance(ipAddress);
                Console.WriteLine("Connected to CIU {0}.", ipAddress);

                // Need to enumerate the hardware....
                Console.WriteLine("Enumerating hardware....");
                device.EnumerateHardware();
                Console.WriteLine("Enumerated hardware.");

                // Presence is tested by id alone, but the card is then picked by id and Channel 1.
                // An id that exists only on other channels is reported as not found.
                if (device.LoCards.Where(x => x.Data.Id == ddsCard).Count() > 0)
                {
                    // Now get the specific LO card
                    var card = device.LoCards.Where(x => x.Data.Id == ddsCard && x.Data.Channel == 1).SingleOrDefault();
                    // Null here means the id exists only on channels other than 1. SingleOrDefault
                    // still throws if more than one channel-1 card has the id.
                    if (null != card)
                    {
                        // Check LO is a DDS
                        if(card.SupportedLO.Contains(LoOscillator.ddssource))
                        {
                            //
                            // Update the firmware
                            //
                            var ddsLO = (ICIUDDSLOSource)card;
                            Console.WriteLine("Updating firmware....");
                            var startTime = DateTime.Now;
                            ddsLO.UpdateFirmware(firmwarePath, board);
                            var endTime = DateTime.Now;
                            Console.WriteLine("Firmware update complete in {0}", endTime - startTime);
                        }
                        else
                        {
                            // A card found by id whose oscillators do not include ddssource is
                            // refused before any write is made.
                            Console.WriteLine("LO Card {0} is not a DDS - cannot update firmware!.", ddsCard);
                            Environment.ExitCode = 100;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Failed to find LO Card {0}.", ddsCard);
                        Environment.ExitCode = 100;
                    }
                }
                else
                {
                    Console.WriteLine("Failed to detect LO Card {0}.", ddsCard);
                    Environment.ExitCode = 100;
                }

                //
                // Clean up...
                //
                Console.WriteLine("Cleaning up....");
                device.Dispose();
                driver.RemoveInstance(device);
                driver.Dispose();
            }
            catch (CIUException ex)
            {
                Console.WriteLine("Exception updating firmware: {0}", ex);
                Environment.ExitCode = 100;
            }
            catch (FlashException ex)
            {
                Console.WriteLine("Exception updating firmware: {0}", ex);
                Environment.ExitCode = 100;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception updating firmware: {0}", ex);
                Environment.ExitCode = 100;
            }
        }

        /// <summary>
        /// Parameters:
        ///  -ip=[ipAddress]            : mandatory
        ///  -channelCard=[id]          : optional, mandatory for Channel Card
        ///  -ddsCard=[id]              : optional, mandatory for DDS Card
        ///  -firmware=[path]           : mandatory
        ///  -goldenImage               : optional, applicable to Channel Card only
        ///  -carrier | -slug           : mandatory for DDS Card
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Only FileNotFoundException is handled at this level; other exceptions thrown in Main
            // itself propagate.
            try
            {
                //
                // Parse command line....
                //
                Boolean validArguments = true;
                // The match is not anchored, so it starts at the first dash or slash anywhere in
                // the argument. The param group takes letters only, the equals sign is optional,
                // and value runs until the first character outside its class. Example:
                // "-channelCard=3" gives param "channelCard" and value "3"; "-goldenImage" gives
                // an empty value.
                var regex = new Regex(@"[-\/]{1}(?<param>[A-Za-z]*)([=]?)(?<value>[A-Za-z\:0-9\.-_\-]*)");
                // UInt16.MaxValue means "not given", so an id of 65535 on the command line cannot
                // be told apart from an omitted one and is treated as missing.
                UInt16 channelCard = UInt16.MaxValue, ddsCard = UInt16.MaxValue;
                // IPAddress.None is the "not given" marker that the check after parsing compares
                // against.
                IPAddress ipAddress = IPAddress.None;
                String firmware = null;
                // True selects the field image; only -goldenImage clears it.
                Boolean fieldImage = true;
                // Unknown stays until -carrier or -slug is seen, and a DDS update is refused while
                // it remains.
                DDSFirmwareUpdate boardType = DDSFirmwareUpdate.Unknown;

                // With no arguments, built-in values fill the DDS card id, board type, address and
                // firmware path, so every check below passes and a carrier DDS update runs.
                if (args.Length == 0)
                {
                    boardType = DDSFirmwareUpdate.Carrier;
                    // For testing only
                    ddsCard = 1;
                    ipAddress = IPAddress.Parse("10.168.0.90");
                    firmware = @"Firmware\5D\Lo_Carrier_Playground202_Prod.bit";
                }

                // Arguments are applied in order, so a repeated flag overwrites the earlier value.
                // Example: "-slug -carrier" ends as Carrier.
                foreach (var arg in args)
                {
                    var matches = regex.Match(arg);
                    if (matches.Success)
                    {
                        // Flag names are lowercased, so "-IP", "-ip" and "/Ip" are all accepted.
                        var param = matches.Groups["param"].Value.ToLower();

                        switch (param)
                        {
                            case "channelcard":
                                {
                                    if (!String.IsNullOrEmpty(matches.Groups["value"].Value))
                                    {
                                        // Values above 65535, or with non-digit characters, fail
                                        // TryParse; it sets channelCard to 0, but the arguments
                                        // are already marked invalid, so that 0 is never used.
                                        if (!UInt16.TryParse(matches.Groups["value"].Value, out channelCard))
                                        {
                                            Console.WriteLine("Argument supposed to be integer - {0}", arg);
                                            validArguments = false;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Argument has missing value parameter - {0}", arg);
                                        validArguments = false;
                                    }
                                    break;
                                }
                            case "ddscard":
                                {
                                    if (!String.IsNullOrEmpty(matches.Groups["value"].Value))
                                    {
                                        // Same parse and failure rules as channelCard above; on
                                        // failure ddsCard is left at 0 behind an invalid-arguments
                                        // flag.
                                        if (!UInt16.TryParse(matches.Groups["value"].Value, out ddsCard))
                                        {
                                            Console.WriteLine("Argument supposed to be integer - {0}", arg);
                                            validArguments = false;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Argument has missing value parameter - {0}", arg);
                                        validArguments = false;
                                    }
                                    break;
                                }
                            case "ip":
                                {
                                    if (!String.IsNullOrEmpty(matches.Groups["value"].Value))
                                    {
                                        // On a failed parse, ipAddress is set to null, but
                                        // validArguments is already false, so no update runs.
                                        if (!IPAddress.TryParse(matches.Groups["value"].Value, out ipAddress))
                                        {
                                            Console.WriteLine("Argument supposed to be IP address - {0}", arg);
                                            validArguments = false;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Argument has missing value parameter - {0}", arg);
                                        validArguments = false;
                                    }
                                    break;
                                }
                            case "firmware":
                                {
                                    if (!String.IsNullOrEmpty(matches.Groups["value"].Value))
                                    {
                                        // The path is taken as captured by the value group; it is
                                        // not checked for existence here, and a missing file
                                        // surfaces from the update call.
                                        firmware = matches.Groups["value"].Value;
                                    }
                                    else
                                    {
                                        Console.WriteLine("Argument has missing value parameter - {0}", arg);
                                        validArguments = false;
                                    }
                                    break;
                                }
                            case "goldenimage":
                                {
                                    // This flag takes no value; any text after it in the same
                                    // argument is ignored.
                                    fieldImage = false;
                                    break;
                                }
                            // -carrier and -slug only matter for a DDS card; the channel card path
                            // never reads boardType.
                            case "carrier":
                                {
                                    boardType = DDSFirmwareUpdate.Carrier;
                                    break;
                                }
                            case "slug":
                                {
                                    boardType = DDSFirmwareUpdate.Slug;
                                    break;
                                }
                            default:
                                {
                                    Console.WriteLine("Unknown argument {0}", arg);
                                    validArguments = false;
                                    break;
                                }
                        }
                    }
                    else
                    {
                        // An argument with no dash or slash anywhere fails the match and is
                        // rejected without a message of its own, so only "Invalid arguments!" is
                        // printed.
                        validArguments = false;
                    }
                }

                // Each check below runs only while validArguments is still true, so at most one of
                // these messages is printed: the first rule that fails.
                if (validArguments && channelCard == UInt16.MaxValue && ddsCard == UInt16.MaxValue)
                {
                    Console.WriteLine("Expected a Channel Card or DDS card to be specified!");
                    validArguments = false;
                }

                // Exactly one of the two card ids must be given; both together is rejected.
                if (validArguments && channelCard != UInt16.MaxValue && ddsCard != UInt16.MaxValue)
                {
                    Console.WriteLine("Expected a Channel Card OR a DDS card to be specified!");
                    validArguments = false;
                }


                if (validArguments && IPAddress.None == ipAddress)
                {
                    Console.WriteLine("Expected an IPAddress to be specified!");
                    validArguments = false;
                }

                if (validArguments && null == firmware)
                {
                    Console.WriteLine("Expected a firmware path to be specified");
                    validArguments = false;
                }

                // -goldenImage is rejected for DDS cards because that path passes no
                // field-or-golden choice to the driver.
                if (validArguments && ddsCard != UInt16.MaxValue && !fieldImage)
                {
                    Console.WriteLine("Golden image option not applicable");
                    validArguments = false;
                }

                if(validArguments && ddsCard != UInt16.MaxValue && boardType == DDSFirmwareUpdate.Unknown)
                {
                    Console.WriteLine("DDS board not specified!");
                    validArguments = false;
                }

                if (validArguments)
                {
                    //
                    // Before we do the update - check the user understands the implications of updating the golden image....
                    //
                    if(ddsCard != UInt16.MaxValue)
                    {
                        UpdateDDSCardFirmware(ddsCard, ipAddress, firmware, boardType);
                    }   
                    else if(!fieldImage)
                    {
                        Console.WriteLine("Are you sure you want to update the golden image - this is unusual.  Hit Y to continue update or N to abort....");
                        ConsoleKeyInfo keyPress;
                        do
                        {
                            // Key reads the physical key, so lower- and upper-case y or n both end
                            // the loop; any other key is echoed and ignored.
                            keyPress = Console.ReadKey();
                        }
                        while (keyPress.Key != ConsoleKey.Y && keyPress.Key != ConsoleKey.N);

                        if(keyPress.Key == ConsoleKey.Y)
                        {
                            Console.WriteLine("Continuing with update of golden image....");
                            UpdateChannelCardFirmware(channelCard, ipAddress, firmware, fieldImage);
                        }
                        else
                        {
                            Console.WriteLine("Aborted update at user's request");
                            // Declining the golden-image update counts as a failure for the exit
                            // code.
                            Environment.ExitCode = 100;
                        }
                    }
                    else
                    {
                        UpdateChannelCardFirmware(channelCard, ipAddress, firmware, fieldImage);
                    }   
                }
                else
                {
                    Console.WriteLine("Invalid arguments!");
                    Environment.ExitCode = 100;
                }
            }
            catch (FileNotFoundException ex)
            {
                // A missing CIUDriver assembly surfaces when a method using its types is first
                // compiled, and that happens at the call from Main, so it lands here instead of in
                // the update methods' handlers. Example: a FileName of "CIUDriver, Version=..."
                // matches this case-insensitive prefix test; any other missing file is rethrown.
                if (ex.FileName.StartsWith("CIUDriver", StringComparison.InvariantCultureIgnoreCase))
                {
                    Console.WriteLine("Failed to find/detect instance of CIUDriver");
                    Environment.ExitCode = 100;
                }
                else
                {
                    throw ex;
                }
            }
        }
    }
}
