/*
 * Declares a delegate type for callbacks that take no arguments and return no value.
 */
namespace ProtocolViewModel
{
    public delegate void ExperimentFileViewModelChanged();
}
