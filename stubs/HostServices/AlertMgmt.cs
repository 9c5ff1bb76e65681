// Stands in for the hosting server's alert management (Pridavex.AlertMgmt), which
// Pridavex.SB.VSAInterop.Alert.Alert reaches by reflection: it builds the alert objects, adds their
// template parameters and tells whether an agent's alerts are enabled. The statuses are kept in
// memory; every agent's alerts are enabled until SetAlertStatus says otherwise.
using System;
using System.Collections.Generic;

namespace Pridavex.AlertMgmt
{
    public enum AlertStatus
    {
        Disabled = 0,
        Enabled = 1
    }

    /// <summary>
    /// An alert request as the host builds it, before it goes to the messaging service.
    /// </summary>
    public class GeneralAlert
    {
        private Dictionary<string, string> m_alertTemplateParameters = new Dictionary<string, string>();

        public int AlertRegistrationId { get; set; }
        public string AgentGuid { get; set; }
        public bool CreateAlarm { get; set; }
        public bool CreateTicket { get; set; }
        public int RunScriptId { get; set; }
        public string RunScriptOnAgentGuid { get; set; }
        public string EmailToList { get; set; }

        public Dictionary<string, string> AlertTemplateParameters
        {
            get { return m_alertTemplateParameters; }
        }
    }

    public static class AlertUtil
    {
        private static readonly Dictionary<string, AlertStatus> s_statuses = new Dictionary<string, AlertStatus>();

        public static GeneralAlert CreateSystemAlert(int alertRegistrationId, int runScriptId, string runScriptOnAgentGuid, string emailToList)
        {
            return CreateAgentAlert(alertRegistrationId, null, false, false, runScriptId, runScriptOnAgentGuid, emailToList);
        }

        public static GeneralAlert CreateAgentAlert(int alertRegistrationId, string agentGuid, bool createAlarm, bool createTicket,
            int runScriptId, string runScriptOnAgentGuid, string emailToList)
        {
            GeneralAlert alert = new GeneralAlert();
            alert.AlertRegistrationId = alertRegistrationId;
            alert.AgentGuid = agentGuid;
            alert.CreateAlarm = createAlarm;
            alert.CreateTicket = createTicket;
            alert.RunScriptId = runScriptId;
            alert.RunScriptOnAgentGuid = runScriptOnAgentGuid;
            alert.EmailToList = emailToList;
            return alert;
        }

        public static AlertStatus GetAlertStatus(string agentGuid)
        {
            lock (s_statuses)
            {
                AlertStatus status;
                if (s_statuses.TryGetValue(agentGuid, out status))
                    return status;
                return AlertStatus.Enabled;
            }
        }

        public static void SetAlertStatus(string agentGuid, AlertStatus status)
        {
            lock (s_statuses)
            {
                s_statuses[agentGuid] = status;
            }
        }
    }

    public static class AlertHelpers
    {
        public static void AddTemplateParameter(Dictionary<string, string> templateParameters, string name, string value)
        {
            templateParameters[name] = value;
        }
    }
}
