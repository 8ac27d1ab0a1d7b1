// Stand-in for the CIU driver and the CIU: a CIU is a folder whose subfolders are its cards,
// channel-[BoardId], lo-[Id]-[Channel] and lo-[Id]-[Channel]-ddssource.
using System;
using System.Collections.Generic;
using System.IO;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// A connected CIU. Its card lists are empty until EnumerateHardware runs.
    /// </summary>
    public class CIUDevice : IDisposable
    {
        private readonly String folder;

        public List<ChannelCard> ChannelCards { get; } = new List<ChannelCard>();
        public List<LoCard> LoCards { get; } = new List<LoCard>();

        public CIUDevice(String folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Fills the card lists from the CIU folder's subfolders. Other subfolders are not cards.
        /// </summary>
        public void EnumerateHardware()
        {
            ChannelCards.Clear();
            LoCards.Clear();
            foreach (var cardFolder in Directory.GetDirectories(folder))
            {
                var parts = Path.GetFileName(cardFolder).Split('-');
                UInt16 id, channel;
                if (parts.Length == 2 && parts[0] == "channel" && UInt16.TryParse(parts[1], out id))
                {
                    ChannelCards.Add(new ChannelCard(id, cardFolder));
                }
                else if (parts.Length >= 3 && parts[0] == "lo" && UInt16.TryParse(parts[1], out id) && UInt16.TryParse(parts[2], out channel))
                {
                    var card = new LoCard(new LoCardData(id, channel), cardFolder);
                    if (parts.Length == 4 && parts[3] == "ddssource")
                    {
                        card.SupportedLO.Add(LoOscillator.ddssource);
                    }
                    LoCards.Add(card);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
