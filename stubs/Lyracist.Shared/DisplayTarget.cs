// Stand-in for the maker's shared library (Lyracist.Shared), which is not to be had. The settings
// store a value of this type; no member of it is named anywhere in the program.
namespace Lyracist.Shared;

public enum DisplayTarget
{
}
