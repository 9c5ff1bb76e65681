using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// <h2>SendMessage</h2>
    /// <p><b>Function Parameter 1:</b> Message - Valid Values:
    ///    All alphanumeric characters including all special keyboard characters plus
    ///    field references. A message is not allowed to have consecutive blank spaces.</p>
    /// <p><b>Function Parameter 2: </b> Notify Type - Valid Values: 
    ///    Hide Behind Flashing Tray Icon
    ///    Send Now</p>
    /// <p><b>Continue on failure: </b> Not valid for this step.</p>
    /// <h3>Description</h3>
    /// <p> Lets you send a message to the user of the agent machine.
    /// It displays the message in a pop-up screen. If NOT running 'Now', the
    /// message is stored in memory to display after the user clicks agent
    /// icon in the tray. In the message, the special strings "&lt;" and "&gt;" are
    /// replaced by "&lt;&lt;" and "&gt;&gt;" so that "&lt;" and "&gt;" are not
    /// considered delimiters.</p>
    /// </summary>
    public class SendMessage : ScriptAction
    {
        public enum MessageType
        {
            /// <summary>
            /// The numeric values are what Param2 stores, so they must stay fixed.
            /// </summary>
            HideBehindFlashingTrayIcon = 0,
            SendNow = 1
        }

        private string _message;
        private MessageType _messageType;

        public SendMessage()
        {
        }

        public SendMessage(string message, MessageType messageType)
        {
            _message = message;
            _messageType = messageType;
        }


        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.SendMessage;
            }
        }

        /// <summary>
        /// Only the getter is overridden, so Param1 reads from _message; with a null message this
        /// getter throws.
        /// </summary>
        protected override string Param1
        {
            //we must be carefull to escape < and > since (at least as of yet)
            //the pocedures and summaries screens do not do escaping
            //also the procedure functions require escaping
            get
            {
                //only difference in 4.9 uplevel implementation is that "<" is given a space in 4.9
                return _message
                    .Replace("<", "<<")
                    .Replace(">", ">>");
            }
        }

        protected override string Param2
        {
            get
            {
                // Uses the current culture; for these small non-negative values the output is
                // plain digits.
                return ((int)_messageType).ToString();
            }
        }

        public virtual string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public virtual MessageType NotifyType
        {
            get { return _messageType; }
            set { _messageType = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Send Message: \"{0}\" {1}",
                _message,
                NotifyType == MessageType.SendNow ? "Now" : "After User Clicks the Tray");
        }
    }
}
