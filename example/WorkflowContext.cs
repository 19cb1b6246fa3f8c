/*
 * Implements IWorkflowContext as a plain property bag. Every member is an auto-property, so the
 * step reads back exactly what the caller set, and nothing is checked or derived. The parameter
 * and image collections are created empty with the object and have no setters, so callers fill
 * them in place.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Example
{
    /// <summary>
    /// The workflow context that Dynamics hands a workflow step. The host fills in who runs it; the
    /// rest keeps the values of a step started on demand.
    /// </summary>
    public class WorkflowContext : IWorkflowContext
    {
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        /// <summary>
        /// Each context gets a fresh random id, so separate runs never share one unless the caller
        /// overrides it.
        /// </summary>
        public Guid CorrelationId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Depth 1 marks a step that no other operation triggered, which fits with ParentContext
        /// staying null.
        /// </summary>
        public int Depth { get; set; } = 1;
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public bool IsExecutingOffline { get; set; }
        public bool IsInTransaction { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public int IsolationMode { get; set; }
        public string MessageName { get; set; }
        public int Mode { get; set; }
        /// <summary>
        /// Set once in UTC when the context is constructed, not when the step runs.
        /// </summary>
        public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
        public Guid OperationId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public EntityReference OwningExtension { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public IWorkflowContext ParentContext { get; set; }
        public string StageName { get; set; }
        public int WorkflowCategory { get; set; }
        public int WorkflowMode { get; set; }
    }
}
