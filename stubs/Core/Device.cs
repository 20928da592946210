// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
namespace Alreto.Core;

/// <summary>A device to allocate on; callers here pass none, which means the CPU default.</summary>
public sealed class Device
{
}
