using FendaVia.Em2s.Execution;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Creates its workflow by calling the function it was given.
/// </summary>
internal sealed class FunctionTaskWorkFlowFactory(Func<ITaskWorkflowCreationContext, ITaskWorkflow> function) : ITaskWorkflowFactory
{
    public ITaskWorkflow Create(ITaskWorkflowCreationContext context) => function(context);
}
