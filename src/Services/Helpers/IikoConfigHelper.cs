using System;
using System.IO;
using System.Linq;
using Resto.Front.Api;

namespace LormeDor.Front.ChoiceQr.Services.Helpers;

/// <summary>
/// Throws after changing the setting so the user restarts the till before the plugin processes
/// orders.
/// </summary>
public static class IikoConfigHelper
{
    /// <summary>
    ///     Checks iiko has needed setting
    /// </summary>
    public static void CheckIikoConfigSetting()
    {
        var isConfigUpdated = TurnOffDishesCombiningInRow();
        if (isConfigUpdated)
            throw new UserDefinedException(
                "Ранее в настройках iiko было включено объединение одинаковых блюд в заказе в одну строку. " +
                "Это сейчас отключено для работы плагина. Перезагрузите iiko.");
    }

    /// <summary>
    ///     Changes setting from true to false via iiko config file.
    ///     Requires iiko front restart.
    /// </summary>
    private static bool TurnOffDishesCombiningInRow()
    {
        // The config file sits two directory levels above the configs directory returned by the
        // API.
        var filePath = Path.GetDirectoryName(Path.GetDirectoryName(PluginContext.Integration
            .GetConfigsDirectoryPath()));
        var configFilePath = $"{filePath}\\config.xml";

        var fileLines = File.ReadAllLines(configFilePath);
        // Only the first line containing the setting name is checked; with no such line the
        // setting keeps the POS program's default and nothing is changed.
        var targetLineIndex = Array.FindIndex(fileLines, x => x.Contains("joinDuplicateRowsInOrder"));
        if (targetLineIndex < 0)
            return false;
        var targetLine = fileLines[targetLineIndex];

        var isTurnedOn = targetLine.Contains("true");
        if (isTurnedOn)
        {
            // Every "true" on that line is replaced, not only the setting's value.
            fileLines[targetLineIndex] = targetLine.Replace("true", "false");
            File.WriteAllLines(configFilePath, fileLines);
            return true;
        }

        return false;
    }
}
