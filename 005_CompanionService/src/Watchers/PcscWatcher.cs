using CompanionService.Common;
using SpringCard.LibCs;
using SpringCard.PCSC;

namespace CompanionService.Watchers
{
    /// <summary>
    /// Re-lists the PC/SC readers when the readers seen by the PC/SC service change.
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
            string names = string.Join("|", SCARD.ListReaders());
            if (names == readerNames)
                return;
            readerNames = names;

            Logger.Info("The list of PC/SC readers has changed");
            Globals.PcscReaders.UpdateList();
        }
    }
}
