// Example host: does the control system's part and no more. It creates the driver, initializes it
// with the address and port from its arguments (127.0.0.1 and 46320 when none are given) and
// connects it, then reads standard input a line at a time until it ends:
//   - a line whose first word is a console command that the driver registered runs at the
//     console, and its response is printed;
//   - "voice FILE" runs one voice session, sending the file's bytes as packets of up to 200 bytes;
//   - any other line calls the driver's public method of that name with the line's other words as
//     arguments (text, numbers, enum names) and prints what comes back, or the error.
// At the end of input it disposes the driver.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Crestron.DeviceDrivers.API.Capabilities.VoiceControl;
using Crestron.RAD.Drivers.CableBoxes;
using Crestron.SimplSharp;

AppleTvShellTcp driver = new AppleTvShellTcp();
driver.Initialize(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 46320);
driver.Connect();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string reply = null;
    if (words.Length == 0)
    {
        continue;
    }
    if (CrestronConsole.SendControlSystemCommand(line, ref reply))
    {
        Console.WriteLine(reply);
        continue;
    }
    try
    {
        if (words[0] == "voice" && words.Length == 2)
        {
            RunVoice(words[1]);
            continue;
        }
        MethodInfo method = typeof(AppleTvShellTcp).GetMethods().FirstOrDefault(candidate =>
            candidate.Name.Equals(words[0], StringComparison.OrdinalIgnoreCase) && candidate.GetParameters().Length == words.Length - 1);
        if (method == null)
        {
            Console.WriteLine("No method " + words[0] + " with " + (words.Length - 1) + " arguments");
            continue;
        }
        object[] values = method.GetParameters().Select((parameter, index) => parameter.ParameterType.IsEnum
            ? Enum.Parse(parameter.ParameterType, words[index + 1], true)
            : Convert.ChangeType(words[index + 1], parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        Print(method.Invoke(driver, values));
    }
    catch (Exception error)
    {
        Console.WriteLine("Error: " + (error.InnerException ?? error).Message);
    }
}
driver.Dispose();

void RunVoice(string path)
{
    byte[] audio = File.ReadAllBytes(path);
    ITsrVoiceControllable voice = (ITsrVoiceControllable)driver.Capabilities.GetInterface(typeof(ITsrVoiceControllable));
    voice.BeginVoiceSession();
    for (int offset = 0; offset < audio.Length; offset += 200)
    {
        voice.SendVoiceData(audio.Skip(offset).Take(200).ToArray());
    }
    voice.EndVoiceSession();
    Console.WriteLine("Voice session ended; ready: " + voice.ReadyToBeginVoiceSession);
}

void Print(object result)
{
    if (result is IEnumerable items && !(result is string))
    {
        foreach (object item in items)
        {
            Console.WriteLine(string.Join(", ", item.GetType().GetProperties().Select(property => property.Name + "=" + property.GetValue(item))));
        }
    }
    else if (result != null)
    {
        Console.WriteLine(result);
    }
}
