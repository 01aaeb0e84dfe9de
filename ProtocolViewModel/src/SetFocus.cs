/*
 * Defines a parameterless void delegate, so its handlers receive no data from whoever invokes it.
 */
namespace ProtocolViewModel
{
    public delegate void SetFocus();
}
