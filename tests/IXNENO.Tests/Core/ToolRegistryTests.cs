/*
 * Checks how ToolRegistry.Register treats duplicate, null and differently cased ids. The test
 * registers fake tools under an id made unique with a GUID, and compares only the entries added
 * after the count taken before it started. Because the registry is process-wide, it removes its
 * tools again afterwards.
 */
using IXNENO.Core.Modules;
using Xunit;

namespace IXNENO.Tests.Core;

[Collection(SharedState.Collection)]
public class ToolRegistryTests
{
    /// <summary>
    /// Only Id matters to the registry test; the other members are fixed placeholders.
    /// </summary>
    private sealed class FakeTool : IIxnenoTool
    {
        public FakeTool(string id) => Id = id;
        public string Id { get; }
        public string PanelName => "Test";
        public string ButtonText => Id;
        public string ToolTip => "";
        public string LongDescription => "";
        public string IconLabel => "T";
        public string IconResourceBase => "";
        public Type CommandType => typeof(object);
        public Type AvailabilityType => null;
    }

    [Fact]
    public void The_first_tool_of_an_id_is_kept_and_ids_differing_in_case_are_separate_tools()
    {
        // The GUID keeps this id apart from every real tool id and from ids made in earlier runs.
        string id = "test.registry." + Guid.NewGuid().ToString("N");
        var first = new FakeTool(id);
        var second = new FakeTool(id);
        var upper = new FakeTool(id.ToUpperInvariant());
        // Register appends, so skipping the entries counted here leaves only the tools this test
        // added.
        int before = ToolRegistry.All.Count;
        try
        {
            ToolRegistry.Register(first);
            ToolRegistry.Register(second);
            ToolRegistry.Register(null);
            ToolRegistry.Register(upper);

            // second is dropped because first already holds that id, null adds nothing, and upper
            // is kept because ids are compared with case.
            Assert.Equal(new IIxnenoTool[] { first, upper }, ToolRegistry.All.Skip(before));
        }
        finally
        {
            // All is the registry's own list; take the test tools out again.
            var tools = (List<IIxnenoTool>)ToolRegistry.All;
            // second and null were never added, so only these two need removing.
            tools.Remove(first);
            tools.Remove(upper);
        }
    }
}
