/*
 * Builds an alert-management alert object through reflection, fills its template parameters and
 * posts it to a Hermes web service. The result comes back as an AlertRequestResponse, which
 * derives from Exception so a failed post can be thrown as-is. An AlertResponse subclass, obtained
 * through a Provider delegate, supplies the alarm, ticket, email and script settings, and its Load
 * runs lazily on the first getter read. Post checks the VSA version and whether alerts are enabled
 * before any payload is built.
 */
using System;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Utilities;

namespace Pridavex.SB.VSAInterop.Alert
{
    public class Alert
    {
        /// <summary>
        /// Null or empty means a system alert (see IsSystemAlert), and it is passed as-is to the
        /// provider.
        /// </summary>
        string agentGuid;
        int alertRegistrationId;
        /// <summary>
        /// Object returned by the reflected AlertUtil factory. It may be null, and the indexer
        /// setter then drops every parameter.
        /// </summary>
        object alert;

        /// <summary>
        /// Only for construction for system alerts.
        /// </summary>
        public Alert(int alertRegistrationId, AlertResponse.Provider responseProvider, params object[] paramsAndValues)
            : this(alertRegistrationId, null, responseProvider, paramsAndValues)
        {
        }

        /// <summary>
        /// Only for construction for agent alerts.  Null agentGuid passed to generate a system alert.
        /// </summary>
        public Alert(int alertRegistrationId, string agentGuid, AlertResponse.Provider responseProvider, params object[] paramsAndValues)
        {
            this.alertRegistrationId = alertRegistrationId;
            this.agentGuid = agentGuid;
            // The provider is called once here, and reading its properties below is what first
            // triggers its Load.
            AlertResponse response = responseProvider(alertRegistrationId, agentGuid);

            // System alerts get only the script and email settings, while agent alerts also get
            // the agent guid and the alarm and ticket flags.
            if (this.IsSystemAlert)
            {
                this.alert = ReflectionUtilities.CallStaticMethodIfTypeExists(
                    "Pridavex.AlertMgmt.AlertUtil", "CreateSystemAlert",
                    alertRegistrationId,
                    response.RunScriptId,
                    response.RunScriptOnAgentGuid,
                    response.EmailToList);
            }
            else
            {
                this.alert = ReflectionUtilities.CallStaticMethodIfTypeExists(
                    "Pridavex.AlertMgmt.AlertUtil", "CreateAgentAlert",
                    alertRegistrationId,
                    this.agentGuid,
                    response.CreateAlarm,
                    response.CreateTicket,
                    response.RunScriptId,
                    response.RunScriptOnAgentGuid,
                    response.EmailToList);
            }

            // Must run after this.alert is assigned, because the indexer setter writes into that
            // object.
            SetParams(paramsAndValues);
        }

        /// <summary>
        /// Reads a flat name/value list two entries at a time. For ("host","srv1","count",3,"x"),
        /// ix takes 0 and 2, so host and count are set and the unpaired trailing "x" is ignored. A
        /// null or empty name skips its value too.
        /// </summary>
        public void SetParams(params object[] paramsAndValues)
        {
            for (int ix = 0; ix < paramsAndValues.Length - 1; ix += 2)
            {
                string varName = Convert.ToString(paramsAndValues[ix]);

                if (!String.IsNullOrEmpty(varName))
                {
                    object varVal = paramsAndValues[ix + 1];
                    this[varName] = varVal;
                }
            }
        }

        /// <summary>
        /// Set-only. The value is stringified with Convert.ToString, so null becomes an empty
        /// string, and it is added to the alert's AlertTemplateParameters collection.
        /// </summary>
        public object this[string varName]
        {
            set
            {
                if (this.alert == null)
                    return;
                ReflectionUtilities.CallStaticMethodIfTypeExists(
                    "Pridavex.AlertMgmt.AlertHelpers", "AddTemplateParameter",
                    ReflectionUtilities.GetProperty(this.alert, "AlertTemplateParameters"),
                    varName,
                    Convert.ToString(value));
            }
        }

        public string AgentGuid
        {
            get { return this.agentGuid; }
        }

        public bool IsSystemAlert
        {
            // An empty string counts as system just like null.
            get { return String.IsNullOrEmpty(this.agentGuid); }
        }

        public bool AlertsAreEnabled
        {
            get
            {
                // System alerts always count as enabled. An agent alert needs the AlertStatus
                // type, its Enabled field and a non-null status for the agent, and any of these
                // missing yields false.
                if (this.IsSystemAlert)
                    return true;

                Type alertStatusType = ReflectionUtilities.FindType("Pridavex.AlertMgmt.AlertStatus");
                if (alertStatusType == null)
                    return false;
                object enabled = ReflectionUtilities.GetField(alertStatusType, "Enabled");

                object alertStatus
                    = ReflectionUtilities.CallStaticMethodIfTypeExists(
                        "Pridavex.AlertMgmt.AlertUtil", 
                        "GetAlertStatus",
                        this.agentGuid);

                if (alertStatus == null)
                    return false;

                // Equals rather than == because both values are boxed objects from reflection, so
                // == would compare references.
                return alertStatus.Equals(enabled);
            }
        }

        /// <summary>
        /// Post the alert request and preform the response.  Only usable from a Browser (alarm component
        /// may be missing and it requires a session that's set-up during browser logins)
        /// </summary>
        /// <returns>Response from request</returns>
        public AlertRequestResponse Post()
        {
            // Versions below 5090000 return a SUCCESS-status response instead of throwing, so
            // callers see no failure.
            if (VSAInterop.KServer.VSAVersion.GetVSAVersionAsInt() < 5090000)
                return AlertRequestResponse.AlertsNotSupportedOn5x;

            // This check can trigger a reflected status lookup for agent alerts.
            if (!this.AlertsAreEnabled)
                return AlertRequestResponse.AgentHasAlertsDisabled;

            // The Hermes sub-service name depends only on whether an agent guid was given.
            string subService = (this.IsSystemAlert ? "SystemHandler" : "AgentHandler");

            Type hermesHelpers = ReflectionUtilities.FindType(
                "Pridavex.Commons.Utility.HermesWebService.HermesWebServiceHelpers");

            if (hermesHelpers == null)
                return AlertRequestResponse.HermesWebServiceUnavailable;


            // A null or non-string payload is reported as the service being unavailable.
            string requestPayload = ReflectionUtilities.CallMethod(hermesHelpers, "CreateHermesDataPayload", this.alert) as string;
            if (requestPayload == null)
                return AlertRequestResponse.HermesWebServiceUnavailable;

            // The `as` cast turns a non-string[] result into null, which the constructor replaces
            // with "NO RESPONSE". Success is then false, so the result is thrown.
            string[] responseMembers = ReflectionUtilities.CallMethod(hermesHelpers, "makeHermesDuplexCall",
                requestPayload, "GeneralAlert", subService, "Alerts", 0, 0) as string[];

            AlertRequestResponse e = new AlertRequestResponse(requestPayload, responseMembers);

            // Only responses from the Hermes call can be thrown here, because the early returns
            // above are handed back even when their status is FAILURE.
            if (!e.Success)
                throw e;

            return e;
        }
    }

    /// <summary>
    /// Layout of responseStrings: index 0 is the status, "SUCCESS" or anything else; index 1 is the
    /// XML response; index 2 is an error stack trace whose first line serves as a summary.
    /// </summary>
    public class AlertRequestResponse : Exception
    {
        string requestPayload;
        string[] responseStrings;

        /// <summary>
        /// Response with a success response with no message specified for VSA Version 5 and Earlier.  
        /// </summary>
        public static AlertRequestResponse AlertsNotSupportedOn5x
        {
            get
            {
                // The status SUCCESS makes Post return this rather than throw it.
                return new AlertRequestResponse("N/A",
                    "SUCCESS",
                    "Alerts are not supported on 5.x VSAs",
                    "Nothing sent; nothing returned");
            }
        }

        public static AlertRequestResponse AgentHasAlertsDisabled
        {
            get
            {
                return new AlertRequestResponse("N/A",
                    "SUCCESS",
                    "This agent has alerts disabled",
                    "Nothing sent; nothing returned");
            }
        }

        public static AlertRequestResponse HermesWebServiceUnavailable
        {
            get
            {
                // This has only two response strings, so Message falls back to the base Exception
                // message and ErrorStackTraceString is empty.
                return new AlertRequestResponse("N/A",
                    "FAILURE",
                    "You do not have the HermesWebServiceHelper class available");
            }
        }

        public static AlertRequestResponse NoRequestMadeNoResponseNeeded
        {
            get
            {
                return new AlertRequestResponse("N/A", "SUCCESS", "No request was made", "No response was needed");
            }
        }

        /// <summary>
        /// As returned from Hermes
        /// </summary>
        public AlertRequestResponse(string requestPayload, params string[] responseStrings)
        {
            this.requestPayload = requestPayload;
            this.responseStrings = responseStrings;

            // A null or empty array is replaced with a single "NO RESPONSE", so index 0 exists and
            // Success is false.
            if (this.responseStrings == null || this.responseStrings.Length == 0)
                this.responseStrings = new string[] { "NO RESPONSE" };
        }

        public override string ToString()
        {
            return
                String.Format("REQUEST----------\n{0}\nRESPONSE----------\n{1}\n"
                , this.requestPayload, String.Join("\n-----\n", this.responseStrings));
        }

        public override string Message
        {
            get
            {
                // Two or fewer strings means no stack-trace entry, so the base message is used.
                // Otherwise it is the first line of index 2.
                if (this.responseStrings.Length <= 2)
                    return base.Message;

                return this.ErrorSummary;
            }
        }

        public override string StackTrace
        {
            get
            {
                // Appends the remote stack trace, or an empty string when there are fewer than
                // three entries.
                return base.StackTrace + "\n--\nMessageSys Stack Trace:\n" + this.ErrorStackTraceString;
            }
        }

        public string this[int ix]
        {
            get
            {
                // An index past the end yields "" rather than throwing, which keeps the named
                // accessors below safe on short responses.
                if (this.responseStrings.Length <= ix)
                    return "";
                return this.responseStrings[ix];
            }
        }

        public bool Success
        {
            get { return this[0] == "SUCCESS"; }
        }

        public string XmlResponseString
        {
            get { return this[1]; }
        }

        public string ErrorStackTraceString
        {
            get { return this[2]; }
        }

        public string ErrorSummary
        {
            get
            {
                // For "Timeout\n   at X" this gives "Timeout", and text with no newline is
                // returned whole.
                int newline = ErrorStackTraceString.IndexOf("\n");
                if (newline < 0)
                    return ErrorStackTraceString;
                return ErrorStackTraceString.Substring(0, newline);
            }
        }
    }

    /// <summary>
    /// Response settings for one alert. A subclass implements Load, usually by assigning through
    /// the setters, and every settings getter calls LoadIfNecessary first, so Load runs at most
    /// once per instance.
    /// </summary>
    public abstract class AlertResponse
    {
        string agentGuid;
        int alertRegistrationId;
        bool loaded;

        bool createAlarm;
        bool createTicket;
        bool createEmail;
        string emailToList;
        bool runScript;
        string runScriptOnAgentGuid;
        int runScriptId;

        /// <summary>
        /// Signature of the factory the Alert constructor calls with its registration id and agent
        /// guid.
        /// </summary>
        public delegate AlertResponse Provider(int alertRegistrationId, string agentGuid);
        public abstract void Load();

        public AlertResponse(int alertRegistrationId, string agentGuid)
        {
            this.alertRegistrationId = alertRegistrationId;
            this.agentGuid = agentGuid;
        }

        public int AlertRegistrationId
        {
            get { return this.alertRegistrationId; }
        }

        public string AgentGuid
        {
            get { return this.agentGuid; }
        }

        public bool CreateAlarm
        {
            get { LoadIfNecessary(); return this.createAlarm; }
            set { this.createAlarm = value; }
        }

        public bool CreateTicket
        {
            get { LoadIfNecessary(); return this.createTicket; }
            set { this.createTicket = value; }
        }

        public bool CreateEmail
        {
            // Email counts as requested only when the flag is set and the address list is
            // non-empty.
            get { LoadIfNecessary(); return this.createEmail && !String.IsNullOrEmpty(this.emailToList); }
            set { this.createEmail = value; }
        }

        public string EmailToListRaw
        {
            // CreateEmail is checked first, so the raw list is hidden whenever email is off.
            get { LoadIfNecessary(); if (! CreateEmail) return String.Empty; return this.emailToList; }
        }

        public string EmailToList
        {
            get
            {
                Dictionary<string, int> filterDict = new Dictionary<string, int>();
                // Splitting on commas and keying a dictionary drops duplicates and empty entries.
                // For example, "a,,b,a" yields a and b once each.
                foreach (string emailMarked in this.EmailToListRaw.Split(','))
                {
                    // Due to legacy weirdness, empty emails may or may not get into the list
                    // It will break the message queueing system on the backend.  Weed 'em out at this level.
                    if (String.IsNullOrEmpty(emailMarked))
                        continue;
                    filterDict[emailMarked] = 1;
                }
                return ListUtilities.Join(",", filterDict.Keys);
            }
            set { this.emailToList = value; }
        }

        public bool RunScript
        {
            // The script counts as requested only with the flag set and a non-zero script id.
            get { LoadIfNecessary(); return this.runScript && this.runScriptId != 0; }
            set { this.runScript = value; }
        }

        public string RunScriptOnAgentGuid
        {
            // Empty when no script runs, or when the stored guid is "0", null or empty.
            get { LoadIfNecessary(); if (!RunScript) return String.Empty; if (this.runScriptOnAgentGuid == "0") return String.Empty; if (String.IsNullOrEmpty(this.runScriptOnAgentGuid)) return String.Empty; return this.runScriptOnAgentGuid; }
            set { this.runScriptOnAgentGuid = value; }
        }

        public int RunScriptId
        {
            // Returns 0 whenever RunScript is false, whatever id was stored.
            get { LoadIfNecessary(); if (!RunScript) return 0; return this.runScriptId; }
            set { this.runScriptId = value; }
        }

        public void LoadIfNecessary()
        {
            if (loaded)
                return;
            // The loaded flag is set only after Load returns, so if Load throws, the next getter
            // calls it again.
            Load();
            loaded = true;
        }
    }
}
