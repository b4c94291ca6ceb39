using System;

namespace ISP
{
    /// <summary>
    /// The steps of an update, in the order UpdateProgressForm handles them. The numbers are the
    /// codes Program.SendMessage2AP sends to the "Update" window.
    /// </summary>
    public enum ISP_Message
    {
        NONE = 0,
        MSG_BUSY,
        MSG_IDLE,
        MSG_ERROR,
        PROGRAM_NONE,
        PROGRAM_BUSY,
        PROGRAM_IDLE,
        PROGRAM_ERROR,
        MSG_ISP_SUCCESS,
        MSG_ISP_COMPLETE,
        MSG_UPDATE_SUCCESS
    }

    public delegate void OnProgressEventHandler(Object sender, OnProgressEventArgs args);

    public class OnProgressEventArgs : EventArgs
    {
        public OnProgressEventArgs(ISP_Message command, int progressValue, string messageText)
        {
            Command = command;
            ProgressValue = progressValue;
            MessageText = messageText;
        }

        public ISP_Message Command { get; private set; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int ProgressValue { get; private set; }

        public string MessageText { get; private set; }
    }
}
