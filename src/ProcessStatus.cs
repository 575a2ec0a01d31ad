/*
 * Holds the display state of one process and its background color, which changeStatus sets
 * together from a status word.
 */
using System;

namespace MelvoRio
{
    [Serializable]
    public class ProcessStatus
    {
        private string bgStatusColor;
        public string state = "stop";
      
        public ProcessStatus()
        {
            bgStatusColor = "#FFCA2B2A";
        }
        public string BgStatusColor { get { return bgStatusColor; } set { bgStatusColor = value; } }
        /// <summary>
        /// Recognizes "starting", "started" and "restart"; any other word, "stopped" included,
        /// gives state "stop" and the color the constructor sets.
        /// </summary>
        public void changeStatus(string status)
        {
            string color;
            if (status == "starting")
            {
                color = "#FFFFA603";
                state = "starting";
            }
            else if (status == "started")
            {
                color = "#FF2ACA4E";
                state = "started";
            }
            else if (status == "restart")
            {
                color = "#FFFFA603";
                state = "restart";
            }
            else
            {
                color = "#FFCA2B2A";
                state = "stop";
            }
            bgStatusColor = color;
        }
    }
}
