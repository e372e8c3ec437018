/*
 * Tells whether a lookup or setup run is active.
 */
namespace CompanionService.LookupSetup
{
    public abstract class LookupSetupBase
    {
        public bool Running { get; protected set; }
    }
}
