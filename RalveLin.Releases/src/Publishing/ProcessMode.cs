/*
 * Declares three process modes: PlanFast, PlanExact and Publish.
 */
namespace RalveLin.Releases.Publishing
{
    public enum ProcessMode
    {
        PlanFast,
        PlanExact,
        Publish
    }
}
