/*
 * Lists configuration branches; None is zero, so it is the default value of the type.
 */
namespace CompanionService.Config
{
    public enum ConfigBranch
    {
        None = 0,
        User,
        Machine,
        First
    };
}
