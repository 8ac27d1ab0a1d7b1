// Stand-in for the CIU driver and the CIU: flashing a card copies the firmware file into the
// card's folder as field.bit, golden.bit, carrier.bit or slug.bit.
using System;
using System.Collections.Generic;
using System.IO;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// The board of a DDS LO card that a firmware update is for.
    /// </summary>
    public enum DDSFirmwareUpdate
    {
        Unknown,
        Carrier,
        Slug
    }

    /// <summary>
    /// The kinds of oscillator that an LO card supports.
    /// </summary>
    public enum LoOscillator
    {
        ddssource
    }

    /// <summary>
    /// An LO card whose firmware can be updated board by board.
    /// </summary>
    public interface ICIUDDSLOSource
    {
        void UpdateFirmware(String firmwarePath, DDSFirmwareUpdate board);
    }

    /// <summary>
    /// A channel card, found in the folder channel-[BoardId].
    /// </summary>
    public class ChannelCard
    {
        private readonly String folder;

        public UInt16 BoardId { get; }

        public ChannelCard(UInt16 boardId, String folder)
        {
            BoardId = boardId;
            this.folder = folder;
        }

        /// <summary>
        /// Writes the field image (fieldImage true) or the golden image of the FPGA.
        /// </summary>
        public void UpdateFPGA(String firmwarePath, Boolean fieldImage)
        {
            FirmwareImage.Write(firmwarePath, folder, fieldImage ? "field.bit" : "golden.bit");
        }
    }

    /// <summary>
    /// Which LO card this is.
    /// </summary>
    public class LoCardData
    {
        public UInt16 Id { get; }
        public UInt16 Channel { get; }

        public LoCardData(UInt16 id, UInt16 channel)
        {
            Id = id;
            Channel = channel;
        }
    }

    /// <summary>
    /// An LO card, found in the folder lo-[Id]-[Channel], or lo-[Id]-[Channel]-ddssource for a DDS.
    /// </summary>
    public class LoCard : ICIUDDSLOSource
    {
        private readonly String folder;

        public LoCardData Data { get; }
        public List<LoOscillator> SupportedLO { get; } = new List<LoOscillator>();

        public LoCard(LoCardData data, String folder)
        {
            Data = data;
            this.folder = folder;
        }

        /// <summary>
        /// Writes the carrier or the slug board's firmware.
        /// </summary>
        public void UpdateFirmware(String firmwarePath, DDSFirmwareUpdate board)
        {
            FirmwareImage.Write(firmwarePath, folder, board == DDSFirmwareUpdate.Slug ? "slug.bit" : "carrier.bit");
        }
    }

    internal static class FirmwareImage
    {
        /// <summary>
        /// Copies the firmware file into the card's folder under imageName. Backslashes in the
        /// path are folder separators. Throws FlashException when the file does not exist.
        /// </summary>
        public static void Write(String firmwarePath, String cardFolder, String imageName)
        {
            var path = firmwarePath.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path))
            {
                throw new FlashException(String.Format("Firmware file {0} not found", Path.GetFullPath(path)));
            }
            File.Copy(path, Path.Combine(cardFolder, imageName), true);
        }
    }
}
