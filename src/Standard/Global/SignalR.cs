/*
 * Hub choices and the payloads carried through them. Entity changes and personal assignments name
 * an object by type, code and id. Diagnostics carry user actions and query timings.
 * DiagnosticClientMode decides whether a diagnostics connection receives the reports of others.
 */
#region

using System;
using valmetra.Standard.Base.Enums;

#endregion

namespace valmetra.Standard.Global.SignalR
{
    public enum SignalRHubType
    {
        GENERAL_NOTIFICATION,
        SERVICE,
        DIAGNOSTICS
    }

    public class EntityChangendInfo
    {
        public ObjectType Type { get; set; }
        public int Code { get; set; }
        public Guid Id { get; set; }
    }

    public class PersonalObjectAssignInfo
    {
        public ObjectType Type { get; set; }
        public int Code { get; set; }
        public Guid Id { get; set; }
        // The user the object is assigned to.
        public int BenutzerCode { get; set; }
    }

    public enum DiagnosticClientMode
    {
        CLIENT,
        // A monitor receives the reports of every client.
        MONITOR
    }

    public class DiagnosticAction
    {
        public string Action { get; set; }
        public DateTime Time { get; set; }
    }

    public class DiagnosticQueryReport
    {
        public string Query { get; set; }
        public int Milliseconds { get; set; }
    }
}
