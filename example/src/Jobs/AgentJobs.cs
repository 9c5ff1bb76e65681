/*
 * Registers named jobs that read their inputs from the request, call the server's admin, session,
 * setting, theming and agent APIs, and answer with one line of name=value pairs. AddAgentJobs
 * fills the dictionary it is given, and assigning by key replaces any job already stored under the
 * same name. Several jobs pair a newer API with the older DatabaseUtilities call for the same
 * fact, so both answers can be compared.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Modules;
using AdminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo;

namespace Example
{
    /// <summary>
    /// Sessions, administrators and their rights, server settings, the chart palette, an address's country and agent facts.
    /// </summary>
    public partial class JobsHandler
    {
        /// <summary>
        /// Each lambda runs per request, and a request value that is absent reads as null.
        /// </summary>
        static partial void AddAgentJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            jobs["admin"] = context => Describe(AdminInfo.GetLoggedInAdminInfo());
            // Convert.ToInt32 of a null id gives 0, so a request without id asks for admin 0.
            jobs["adminById"] = context => Describe(AdminInfo.GetAdminInfoById(Convert.ToInt32(context.Request["id"])));
            jobs["adminByName"] = context => Describe(AdminInfo.GetAdminInfoByName(context.Request["name"]));
            jobs["sessionPeriod"] = context => "seconds=" + VSASession.GetSessionExpirationTimeInSeconds() + " cookie=" + CookieManager.GetCookieValue("sessionId", "none");
            jobs["oldAdmin"] = context =>
            {
                // The older path takes the session id from the sessionId cookie and passes it in
                // explicitly.
                string sessionId = CookieUtilities.GetCookieValue(context.Request, "sessionId");
                // The full type name is needed because the alias at the top maps AdminInfo to the
                // Admin namespace's type.
                Pridavex.SB.ServerInclude.AdminInfo admin = DatabaseUtilities.GetLoggedInAdminInfo(sessionId);
                return "id=" + admin.ID + " name=" + admin.Name + " master=" + admin.IsMaster + " tzOffset=" + DatabaseUtilities.GetTimeZoneOffset(admin);
            };
            jobs["capability"] = context => "allowed=" + DatabaseUtilities.IsCapabilityAllowedForCurrentAdmin(context.Request["name"], CookieUtilities.GetCookieValue(context.Request, "sessionId"));
            // The id and type values are parsed, while adminId is passed on as the raw request
            // text.
            jobs["objectAccess"] = context => "access=" + DatabaseUtilities.AdminHasAccessToObject(
                Convert.ToInt32(context.Request["id"]), Convert.ToInt32(context.Request["type"]), context.Request["table"], context.Request["adminId"]);
            jobs["objectShare"] = context =>
            {
                // The logged-in admin's ID is passed as text as the last argument.
                DatabaseUtilities.TransferSecurityFromTempTable(context.Request["tempTable"], context.Request["table"], context.Request["objectTable"],
                    Convert.ToInt32(context.Request["type"]), Convert.ToInt32(context.Request["id"]), Convert.ToString(AdminInfo.GetLoggedInAdminInfo().ID));
                return "shared";
            };
            jobs["objectUnshare"] = context =>
            {
                DatabaseUtilities.DeleteSecurityEntriesForObject(context.Request["table"], Convert.ToInt32(context.Request["id"]), Convert.ToInt32(context.Request["type"]));
                return "unshared";
            };
            jobs["param"] = context => "vncPort=" + Params.VncPort + " p2pUseRelay=" + Params.P2PUseRelay;
            jobs["setParam"] = context =>
            {
                // VncPort is read after the write, so the reply shows the port as it stands once
                // the setting has been changed.
                Params.SetKServerParam(context.Request["name"], context.Request["value"]);
                return "vncPort=" + Params.VncPort;
            };
            // The lookup falls back to webServerAddr when column is absent, but the label prints
            // the raw value, so the reply then reads "webServerAddress=x =y".
            jobs["siteParam"] = context => "webServerAddress=" + SiteParams.WebServerAddress + " " + context.Request["column"] + "=" + SiteParams.GetValue(context.Request["column"] ?? "webServerAddr");
            jobs["version"] = context => "version=" + VSAVersion.GetVSAVersion() + " asInt=" + VSAVersion.GetVSAVersionAsInt()
                + " help=" + VSAVersion.GetVSAHelpVersionAsInt() + " older=" + DatabaseUtilities.GetVsaVersion();
            jobs["theme"] = context => "theme=" + VSATheming.GetSelectedThemeName();
            jobs["scheme"] = context => "scheme=" + KServerScheme.GetSchemeString(KServerScheme.GetScheme());
            // Each colour is cast to int and written as at least six hex digits, for example
            // 0x1A2B3C gives "#1A2B3C". The colours are joined with spaces.
            jobs["palette"] = context => "palette=" + String.Join(" ", Array.ConvertAll(KColors.GetPridavexColors(), color => "#" + ((int)color).ToString("X6")));
            jobs["country"] = context => "country=" + DatabaseUtilities.GetCountryFromIp(context.Request["ip"]);
            jobs["server"] = context => "serverIp=" + new KServerIPAddress().IPAddress + " serverGuid=" + KServerGuid.Value + " kesInstalled=" + KESHelper.IsInstalled;
            jobs["agent"] = context =>
            {
                string agentGuid = context.Request["agentGuid"];
                // Each agent object is built from the same agentGuid and read separately.
                AgentOnline online = new AgentOnline(agentGuid);
                AgentData data = new AgentData(agentGuid);
                return "name=" + new AgentName(agentGuid).DisplayNameWithDefault + " status=" + online.UsageStatus + " connected=" + online.Connected
                    + " windows9x=" + new AgentOsInfo(agentGuid).IsWindows9x + " credential=" + new AgentCredentialUser(agentGuid).CredentialUserName
                    + " auditPath=" + new AgentPath(agentGuid).UserProfileAuditPath + " remoteControl=" + data.RemoteControlEnabled
                    + " kvnc=" + data.UseKVNC + " kvnc64Colors=" + data.KVncRestrictTo64Colors + " suspended=" + data.AgentSuspended;
            };
            jobs["agentIp"] = context =>
            {
                AgentIPAddress ip = new AgentIPAddress(context.Request["agentGuid"]);
                AgentCheckinIPAddress checkin = new AgentCheckinIPAddress(context.Request["agentGuid"]);
                return "ip=" + ip.IPAddress + " mac=" + ip.MACAddress + " gateway=" + ip.ConnectionGatewayIp + " checkin=" + checkin.IPAddress
                    + " primary=" + checkin.PrimaryKServerCheckInIPAddress + " secondary=" + checkin.SecondaryKServerCheckInIPAddress + " port=" + new AgentPort().Port;
            };
            jobs["oldAgent"] = context =>
            {
                string agentGuid = context.Request["agentGuid"];
                string ipAddress, ipGateway;
                // The agent's IP address and gateway come back through the two out parameters.
                DatabaseUtilities.GetIPAndGatewayOfAgent(agentGuid, out ipAddress, out ipGateway);
                return "name=" + DatabaseUtilities.GetAgentDisplayName(agentGuid, false) + " credential=" + DatabaseUtilities.GetCredentialUser(agentGuid, false)
                    + " windows9x=" + DatabaseUtilities.IsWindows9x(agentGuid) + " ip=" + ipAddress + " gateway=" + ipGateway
                    + " profile=" + DatabaseUtilities.GetUserProfileFolderFromAgentGuid(agentGuid);
            };
        }

        /// <summary>
        /// The admin is read without a null check, so callers must pass an existing admin.
        /// </summary>
        private static string Describe(AdminInfo admin)
        {
            return "id=" + admin.ID + " name=" + admin.Name + " fullName=" + admin.FullName + " type=" + admin.AdminType + " master=" + admin.IsMaster
                + " scope=" + admin.SessionScope + " partition=" + admin.PartitionId + " tzOffset=" + admin.TimeZoneOffset
                + " timeFormat24=" + admin.TimeFormat24 + " format=" + admin.DateTimeFormatString;
        }
    }
}
