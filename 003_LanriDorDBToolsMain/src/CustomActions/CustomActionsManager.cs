/*
 * Finds action markers written as SQL comments in an upgrade script and runs those that belong to
 * the requested phase, in the order they appear. Each action gets dbProvider, plus getDBProvider
 * for reading its source.
 */
using System;
using System.Text.RegularExpressions;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using LanriDor.DBTools.Main.Properties;

namespace LanriDor.DBTools.Main.CustomActions;

internal class CustomActionsManager
{
    public static void RunUpgradeActions(UpgradeAction upgradeAction, string script, IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider)
    {
        if (script == null) return;

        // A marker looks like -- [PostAction:FillUsers(target_users)]: group 1 is Pre or Post,
        // group 2 is the action name and group 3 is the text in parentheses, which may be empty
        // but cannot contain a closing parenthesis.
        var actions = Regex.Matches(script, @"--\s*\[(Pre|Post)Action:([^]]+)\(([^)]*)\)\]");

        foreach (Match action in actions)
        {
            if (action.Groups[1].Value.ToLower() != upgradeAction.ToString().ToLower()) continue;
            
            RunAction(action.Groups[2].Value, dbProvider, getDBProvider, action.Groups[3].Value);
        }
    }

    private static void RunAction(string actionName, IDBProvider dBProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
    {
        ICustomAction customAction = null;
    
        // Names match case-sensitively. An unknown name throws, and an exception from any action
        // propagates, so the later markers in the script do not run.
        switch (actionName)
        {
            case "FillLayers": customAction = new LanriDor.DBTools.Main.CustomAction.FillLayers(); break;
            case "FillSites":  customAction = new LanriDor.DBTools.Main.CustomAction.FillSites();  break;
            case "FillGroups": customAction = new LanriDor.DBTools.Main.CustomAction.FillGroups();  break;
            case "FillUsers":  customAction = new LanriDor.DBTools.Main.CustomAction.FillUsers();  break;
            case "FillUploadData":  customAction = new LanriDor.DBTools.Main.CustomAction.FillUploadData();  break;
            case "FillNewAccessSchema":  customAction = new LanriDor.DBTools.Main.CustomAction.FillNewAccessSchema();  break;

            default:
                throw new Exception(string.Format(Resources.CustomAction_ActionNotFound, actionName));
        }
        
        customAction.Run(dBProvider, getDBProvider, parameters);
    }
}
