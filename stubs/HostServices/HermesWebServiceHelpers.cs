// Stands in for the hosting server's messaging-service helper
// (Pridavex.Commons.Utility.HermesWebService.HermesWebServiceHelpers), which
// Pridavex.SB.VSAInterop.Alert.Alert.Post reaches by reflection. The payload is the alert as XML; the
// duplex call answers as the service does: { "SUCCESS", response XML } or
// { "FAILURE", "", error text whose first line is the summary }. Nothing leaves the process: an
// alert with a registration id above 0 is accepted, any other is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Pridavex.AlertMgmt;

namespace Pridavex.Commons.Utility.HermesWebService
{
    public static class HermesWebServiceHelpers
    {
        public static string CreateHermesDataPayload(GeneralAlert alert)
        {
            if (alert == null)
                return null;

            XElement payload = new XElement("GeneralAlert",
                new XAttribute("alertRegistrationId", alert.AlertRegistrationId),
                new XAttribute("agentGuid", alert.AgentGuid ?? ""),
                new XAttribute("createAlarm", alert.CreateAlarm),
                new XAttribute("createTicket", alert.CreateTicket),
                new XAttribute("runScriptId", alert.RunScriptId),
                new XAttribute("runScriptOnAgentGuid", alert.RunScriptOnAgentGuid ?? ""),
                new XAttribute("emailToList", alert.EmailToList ?? ""));
            foreach (KeyValuePair<string, string> parameter in alert.AlertTemplateParameters)
            {
                payload.Add(new XElement("param", new XAttribute("name", parameter.Key), parameter.Value));
            }
            return payload.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The two numbers (Alert.Post passes 0, 0) are taken and not used.
        /// </summary>
        public static string[] makeHermesDuplexCall(string payload, string service, string subService, string queue, int timeout, int retries)
        {
            XElement request = XElement.Parse(payload);
            int alertRegistrationId = (int)request.Attribute("alertRegistrationId");
            if (alertRegistrationId <= 0)
            {
                return new string[] { "FAILURE", "",
                    "Unknown alert registration " + alertRegistrationId + "\n   at " + service + "." + subService + " (" + queue + ")" };
            }

            XElement response = new XElement("response",
                new XAttribute("service", service),
                new XAttribute("handler", subService),
                new XAttribute("queue", queue),
                new XAttribute("alertRegistrationId", alertRegistrationId),
                new XAttribute("parameters", request.Elements("param").Count()));
            return new string[] { "SUCCESS", response.ToString(SaveOptions.DisableFormatting) };
        }
    }
}
