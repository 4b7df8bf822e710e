using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Proctor.Agent.Platform;

/// <summary>
/// The Task Scheduler definition of the keep-alive task: once a minute, for the signed-in user,
/// a launch of this binary with <c>--ensure-running</c> that resumes or restarts the pair.
/// </summary>
/// <remarks>
/// Pure, so the definition can be checked without Windows; KeepAliveTask registers it.
/// </remarks>
public static class KeepAliveTaskXml
{
    /// <summary>
    /// How long past the session's effective end the task keeps running: an agent killed in the
    /// last minutes is still brought back to hand in, and a session whose end is moved a little
    /// later is covered until AgentSession extends the task.
    /// </summary>
    public static readonly TimeSpan Margin = TimeSpan.FromMinutes(30);

    private static readonly XNamespace Schema = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// The task's XML, UTF-16 as its declaration says; schtasks /XML reads a file written in that
    /// encoding.
    /// </summary>
    /// <param name="exePath">The agent binary the task starts.</param>
    /// <param name="overrides">The options every relaunch carries, passed after <c>--ensure-running</c>.</param>
    /// <param name="userId">The signed-in user, as a SID or DOMAIN\name.</param>
    /// <param name="start">When the task starts repeating; now, for a task registered now.</param>
    /// <param name="until">When the task stops being started.</param>
    public static string Build(
        string exePath, IReadOnlyList<string> overrides, string userId, DateTimeOffset start, DateTimeOffset until)
    {
        ArgumentException.ThrowIfNullOrEmpty(exePath);
        ArgumentNullException.ThrowIfNull(overrides);
        ArgumentException.ThrowIfNullOrEmpty(userId);

        var arguments = new StringBuilder("--ensure-running");
        foreach (var argument in overrides)
        {
            arguments.Append(' ').Append(Quote(argument));
        }

        var task = new XElement(Schema + "Task",
            new XAttribute("version", "1.2"),
            new XElement(Schema + "RegistrationInfo",
                new XElement(Schema + "Description",
                    "Reopens the exam tool if it was closed or suspended during an exam. The tool removes this task when the exam ends.")),
            new XElement(Schema + "Triggers",
                // The schema orders a trigger's children: boundaries before repetition.
                new XElement(Schema + "TimeTrigger",
                    new XElement(Schema + "Enabled", "true"),
                    new XElement(Schema + "StartBoundary", Timestamp(start)),
                    new XElement(Schema + "EndBoundary", Timestamp(until)),
                    // No Duration: the repetition runs until the end boundary, not for a fixed span.
                    new XElement(Schema + "Repetition",
                        new XElement(Schema + "Interval", "PT1M"),
                        new XElement(Schema + "StopAtDurationEnd", "false")))),
            new XElement(Schema + "Principals",
                // The signed-in user's own desktop session, with no stored password and without
                // elevation: the check only has to see and start processes the user owns.
                new XElement(Schema + "Principal",
                    new XAttribute("id", "Author"),
                    new XElement(Schema + "UserId", userId),
                    new XElement(Schema + "LogonType", "InteractiveToken"),
                    new XElement(Schema + "RunLevel", "LeastPrivilege"))),
            new XElement(Schema + "Settings",
                // A check still running when the next minute comes is enough; a second one would
                // only race it to start the guardian.
                new XElement(Schema + "MultipleInstancesPolicy", "IgnoreNew"),
                // Lab laptops run on battery too, and the defaults would skip or stop the check there.
                new XElement(Schema + "DisallowStartIfOnBatteries", "false"),
                new XElement(Schema + "StopIfGoingOnBatteries", "false"),
                new XElement(Schema + "AllowStartOnDemand", "true"),
                new XElement(Schema + "Enabled", "true"),
                // A hung check would otherwise, under IgnoreNew, hold every later one off for the
                // default 72 hours.
                new XElement(Schema + "ExecutionTimeLimit", "PT5M")),
            new XElement(Schema + "Actions",
                new XAttribute("Context", "Author"),
                new XElement(Schema + "Exec",
                    // Quoted where it has spaces, as Task Scheduler's own editor writes it, so a
                    // C:\Program.exe can never be what a path under Program Files starts.
                    new XElement(Schema + "Command", Quote(exePath)),
                    new XElement(Schema + "Arguments", arguments.ToString()))));

        var document = new XDocument(new XDeclaration("1.0", "UTF-16", null), task);
        // A StringWriter is UTF-16, so the declaration written says the same as the file will be.
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        document.Save(writer);
        return writer.ToString();
    }

    /// <summary>
    /// With its offset, so the boundary means the same instant whatever time zone the machine is set
    /// to; the task schema's form, which has no fractional seconds.
    /// </summary>
    private static string Timestamp(DateTimeOffset at)
        => at.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'+00:00'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quotes one argument the way the C runtime and CommandLineToArgvW split a command line, so a
    /// path with spaces or a value with quotes reaches the agent as one argument, unchanged.
    /// </summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.AsSpan().IndexOfAny(" \t\n\v\"") < 0)
        {
            return argument;
        }

        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes are literal unless a quote follows them, so only then are they doubled,
            // and the quote itself escaped.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            quoted.Append(c);
            backslashes = 0;
        }

        // The closing quote follows the trailing backslashes, so they are doubled too.
        quoted.Append('\\', backslashes * 2);
        return quoted.Append('"').ToString();
    }
}
