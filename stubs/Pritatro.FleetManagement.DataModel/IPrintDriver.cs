// Stand-in for the fleet management host's data model assembly, which can't be had here: only the
// print driver interface, with the one member the drivers implement.
namespace Pritatro.FleetManagement.DataModel
{
    public interface IPrintDriver
    {
        string GetRegion();
    }
}
