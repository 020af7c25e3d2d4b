// Debug-console stand-in for CUDLR (written for this project): the Command attribute that marks a static method as a console command, and the command delegates; the game finds its commands by reflection itself.
using System;

namespace CUDLR
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        /// <summary>A command with arguments: the words typed after the command.</summary>
        public delegate void Callback(string[] args);
        /// <summary>A command without arguments.</summary>
        public delegate void CallbackSimple();

        public string m_command;
        public string m_help;
        public bool m_runOnMainThread;

        public CommandAttribute(string cmd, string help, bool runOnMainThread = true)
        {
            m_command = cmd;
            m_help = help;
            m_runOnMainThread = runOnMainThread;
        }
    }
}
