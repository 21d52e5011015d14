/*
 * Turns view-model objects into views by naming convention as an IDataTemplate: Match accepts
 * ViewModelBase instances, and Build creates the matching view type by reflection, or a
 * placeholder text block when no such type is found.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZalvaDex.Desktop.ViewModels;

namespace ZalvaDex.Desktop;

[RequiresUnreferencedCode("Default implementation of ViewLocator involves reflection which may be trimmed away.", Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
            
        // Maps by name: every "ViewModel" in the full type name, namespace included, becomes
        // "View". For example, ZalvaDex.Desktop.ViewModels.MainWindowViewModel resolves to
        // ZalvaDex.Desktop.Views.MainWindowView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with a name that is not assembly-qualified searches only the calling
        // assembly and the core library, so matching views must live in this assembly.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
