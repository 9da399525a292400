/*
 * Declares the two viewer modes, Automatic and Manual, and nothing else.
 */
namespace IxneTor.Core;

public enum ViewerMode
{
    Automatic,
    Manual
}
