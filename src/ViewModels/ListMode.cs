/*
 * Two modes for a list: discovery or installed items.
 */
namespace SYDATRA.ViewModels;

public enum ListMode
{
    Discovery,
    Installed
}
