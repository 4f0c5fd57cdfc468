/*
 * Runs the service logic either interactively in a console or under the Windows service
 * controller, chosen by a "console" argument. In console mode a HandlingWrapper is created,
 * flagged for console output and started. It is then polled until ESC is pressed or its
 * ShutdownEvent is signalled, and finally ended. Console-mode errors are printed, and the process
 * waits for a key before exiting.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;

namespace HDMService
{
    public enum TreeViewType
    {
        TV_License,
        TV_Room,
        TV_Workgroup
    }

    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main(string[] Args)
        {
            bool ConsoleMode = false;

            // Check if Console mode is explicitely requested by argument /console
            if (Args.Length >= 1)
            {
                // Any argument position counts, and ToLower makes the match case-insensitive, so
                // "/CONSOLE" or "Console" also selects console mode.
                foreach (string Arg in Args)
                {
                    string actArg = Arg.ToLower();
                    if (actArg == "/console" || actArg == "console")
                    {
                        ConsoleMode = true;
                    }
                }
            }

            // Determine whether to start as console application or as a service
            if (ConsoleMode)
            {
                HandlingWrapper handling = null;
                try
                {
                    handling = new HandlingWrapper();
                    handling.ConsoleMode = true;

                    handling.ConsoleTextOut(false, false, "-----------------------------------------------------------------------------");
                    handling.ConsoleTextOut(false, "|                   HDGUARD.remote Service - Console Mode                   |");
                    handling.ConsoleTextOut(false, "-----------------------------------------------------------------------------");
                    handling.ConsoleTextOut(false, "\tPress ESC to stop HDGUARD.remote Service" + Environment.NewLine + Environment.NewLine);

                    handling.StartWrapper();

                    // Wait for Escape keypress to close the Console mode
                    for (; ; )
                    {
                        // Checking KeyAvailable first keeps ReadKey from blocking, so the loop
                        // keeps pumping messages and watching the shutdown event between
                        // keypresses.
                        if (Console.KeyAvailable)
                        {
                            if (Console.ReadKey(true).Key == ConsoleKey.Escape)
                            {
                                handling.ConsoleTextOut("Shuting down HDGUARD.remote Service");
                                break;
                            }
                        }
                        Application.DoEvents();

                        // The 200 ms wait paces the loop at about five passes per second, and it
                        // also ends the loop when the wrapper signals shutdown on its own.
                        if (handling.ShutdownEvent.WaitOne(200))
                            break;
                    }

                    handling.EndWrapper();

                    Application.Exit();
                }
                catch (Exception e)
                {
                    // handling is still null only when the constructor threw, so the error is
                    // written directly with its own timestamp.
                    if (handling != null)
                    {
                        handling.ConsoleTextOut("ERROR:" + Environment.NewLine + "\t" + e.ToString());
                    }
                    else
                    {
                        Console.Write(Environment.NewLine + "[" + DateTime.Now.ToLongTimeString() + "] ERROR:" + Environment.NewLine + "\t" + e.ToString());
                    }
                    // Waiting for a key keeps the error visible before the process ends.
                    Console.ReadKey();
                }
            }
            else
            {
                ServiceBase.Run(new HDGUARDremoteServiceService());
            }
        }
    }
}
