/*
 * Lets callers pass a plain delegate to IRuntimeScheduler.Run by wrapping it in a
 * FunctionTaskWorkFlowFactory before calling the factory-based overload.
 */
using FendaVia.Em2s.Execution;

namespace FendaVia.Em2s.Runtime;

public static class RuntimeSchedulerExtensions
{
    public static ITaskInstance Run(this IRuntimeScheduler scheduler, IExecutionContext executionContext, LocalizableString name, Func<ITaskWorkflowCreationContext, ITaskWorkflow> workFlowFactory, RunnableTaskOptions options)
    {
        return scheduler.Run(executionContext, name, new FunctionTaskWorkFlowFactory(workFlowFactory), options);
    }
}
