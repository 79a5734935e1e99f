/*
 * Enum with two button kinds: Primary and Secondary.
 */
namespace NetRescue.Controls;

internal enum ButtonKind
{
    Primary,
    Secondary
}
