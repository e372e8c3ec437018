using CompanionService.Common;
using SpringCard.LibCs;
using SpringCard.PCSC;
using System.Collections.Generic;

namespace CompanionService.Watchers
{
    /// <summary>
    /// Re-lists the PC/SC readers when the readers seen by the PC/SC service change, marks the readers
    /// holding a card (those are not probed), and re-lists when a probed PC/SC-only device comes or goes.
    /// </summary>
    class PcscWatcher : Watcher
    {
        private string readerNames;

        public PcscWatcher()
        {
            readerNames = string.Join("|", SCARD.ListReaders());
        }

        protected override void Poll()
        {
            string[] readers = SCARD.ListReaders();
            string names = string.Join("|", readers);
            if (names != readerNames)
            {
                readerNames = names;

                Logger.Info("The list of PC/SC readers has changed");
                Globals.PcscReaders.UpdateList();
            }

            foreach (string reader in readers)
            {
                if ((new SCardReader(reader).Status & SCARD.SCARD_STATE_PRESENT) != 0)
                    Globals.PcscReaders.SetCardPresent(reader);
                else
                    Globals.PcscReaders.SetCardAbsent(reader);
            }

            List<string> connectedReaderNames;
            if (Globals.PcscReaders.UpdateVirtualReaders(Globals.Devices, out connectedReaderNames))
            {
                Logger.Info("A PC/SC device has come or gone");
                Globals.PcscReaders.UpdateList();
            }
        }
    }
}
