/*
 * Which idol list the forge panel shows: tier upgrades or conversions.
 */
namespace ForgeOfIdols;

internal enum IdolTab
{
    Upgrade = 0,
    Convert = 1,
}
