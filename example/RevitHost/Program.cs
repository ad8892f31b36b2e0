// The example host: Revit's part, on a console. It opens a model file, loads the add-in named by
// BWICExchange.addin and runs each command as a ribbon click would, on the same open document.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: RevitHost MODEL.json COMMAND [COMMAND...]"); return 2; }
        // Windows gives every machine a MachineGuid; the licence fingerprint reads it.
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            if (key.GetValue("MachineGuid") == null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());
        var ui = new UIApplication(new Application());
        ui.OpenAndActivateDocument(Path.GetFullPath(args[0]));
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string manifest = XDocument.Load(Path.Combine(folder, "BWICExchange.addin")).Descendants("Assembly").First().Value;
        var addin = Assembly.LoadFrom(Path.Combine(folder, manifest));
        var data = new ExternalCommandData { Application = ui };
        int exit = 0;
        foreach (string name in args.Skip(1))
        {
            var type = addin.GetType(name) ?? addin.GetTypes().FirstOrDefault(t => t.Name == name && typeof(IExternalCommand).IsAssignableFrom(t));
            if (type == null) { Console.WriteLine(name + ": no such command"); exit = 1; continue; }
            string message = "";
            var result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(data, ref message, new ElementSet());
            Console.WriteLine(name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
        }
        return exit;
    }
}
