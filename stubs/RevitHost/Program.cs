// Host example, standing in for Revit's add-in loader: it reads the .addin manifest, loads the add-in,
// calls OnStartup, prints the ribbon, runs the command classes named on the command line against an
// empty project document (availability first, then Execute), and calls OnShutdown.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

string folder = AppContext.BaseDirectory;
var addIn = XDocument.Load(Path.Combine(folder, "IXNENO.addin")).Root!.Element("AddIn")!;
string assemblyPath = Path.Combine(folder, addIn.Element("Assembly")!.Value);
string className = addIn.Element("FullClassName")!.Value;
Assembly assembly = Assembly.LoadFrom(assemblyPath);
var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true)!)!;

var revit = new RevitApplication();
var uiApplication = new UIApplication(revit);
var controlled = new UIControlledApplication(uiApplication);
Console.WriteLine($"OnStartup: {application.OnStartup(controlled)}");
// The first push button for each command class, as the ribbon is walked in print order.
var buttons = new Dictionary<string, PushButton>();
foreach (string tab in controlled.CreatedRibbonTabs)
{
    Console.WriteLine($"Tab {tab}");
    foreach (RibbonPanel panel in controlled.GetRibbonPanels(tab))
    {
        Console.WriteLine($"  Panel {panel.Name}");
        foreach (RibbonItem item in panel.GetItems())
        {
            var button = item as PushButton;
            Console.WriteLine($"    {item.ItemText ?? item.Name}: {button?.ClassName} (availability {button?.AvailabilityClassName})");
            if (button?.ClassName != null) buttons.TryAdd(button.ClassName, button);
        }
    }
}

Document document = revit.NewProjectDocument("");
var commandData = new ExternalCommandData { Application = uiApplication };
foreach (string commandName in args)
{
    Type commandType = AppDomain.CurrentDomain.GetAssemblies()
        .Select(a => a.GetType(commandName)).FirstOrDefault(t => t != null)
        ?? throw new ArgumentException($"No command class {commandName}.");
    if (!buttons.TryGetValue(commandName, out PushButton button))
        Console.WriteLine($"{commandName}: no ribbon button (the ribbon needs WPF), so no availability class to ask");
    else if (button.AvailabilityClassName is string availabilityName)
    {
        var availability = (IExternalCommandAvailability)Activator.CreateInstance(commandType.Assembly.GetType(availabilityName, true)!)!;
        bool available = availability.IsCommandAvailable(uiApplication, new CategorySet());
        Console.WriteLine($"{commandName}: available {available}");
        if (!available) continue;
    }
    string message = "";
    var command = (IExternalCommand)Activator.CreateInstance(commandType)!;
    try
    {
        Result result = command.Execute(commandData, ref message, new ElementSet());
        Console.WriteLine($"{commandName}: {result}{(string.IsNullOrEmpty(message) ? "" : " - " + message)}");
    }
    catch (Exception ex)
    {
        // As Revit does, an exception that leaves a command is reported, not fatal.
        Console.WriteLine($"{commandName}: threw {ex.GetType().Name}: {ex.Message}");
    }
}

Console.WriteLine($"OnShutdown: {application.OnShutdown(controlled)}");
