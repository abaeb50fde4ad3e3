/*
 * Root settings object holding the configured printers, starting with an empty list.
 */
using System.Collections.Generic;

namespace WelmeVik.PrintQueue.Agent.Config
{
    public class AppConfig
    {
        public List<PrinterConfig> Printers { get; set; } = new List<PrinterConfig>();
    }
}
