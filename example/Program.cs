// Example host: does the mobile bridge host's part (claim resolver, alarms, requests) and no more.
// It loads the plug-in through FcmSubscriptionHandlerFactory.Create and reads one request a line
// from standard input; README.md lists the requests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Seer.MobileBridge.FirebaseCloudMessagingAdapter;

class ClaimResolver : IAlarmClaimResolver
{
    public readonly HashSet<(string, int)> Cameras = new HashSet<(string, int)>();
    public readonly HashSet<(string, int)> Policies = new HashSet<(string, int)>();

    public bool CanViewAlarm(IIdentity identity, int camera) => Cameras.Contains((identity.Name, camera));
    public bool CanViewAlarmPolicy(IIdentity identity, int policyId) => Policies.Contains((identity.Name, policyId));
}

record Alarm(string Id, string Name, DateTime Timestamp, int Camera, int PolicyId) : IAlarm;

static class Program
{
    static void Main(string[] args)
    {
        Trace.Listeners.Add(new ConsoleTraceListener());
        var claims = new ClaimResolver();
        IAlarmSubscriptionHandler handler = FcmSubscriptionHandlerFactory.Create(claims, args.Length > 0 ? args[0] : "FCM");

        for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
        {
            string[] w = line.Split(' ');
            try
            {
                switch (w[0])
                {
                    case "grant":
                        claims.Cameras.Add((w[1], int.Parse(w[2])));
                        claims.Policies.Add((w[1], int.Parse(w[3])));
                        break;
                    case "subscribe":
                        Console.WriteLine(handler.Subscribe(w[1], w[2], w[3].Split(','), new Dictionary<string, object>()));
                        break;
                    case "update":
                        handler.UpdateSubscription(w[1], w[2], w[3].Split(','), new Dictionary<string, object>());
                        break;
                    case "unsubscribe":
                        Console.WriteLine(handler.Unsubscribe(w[1]));
                        break;
                    case "count":
                        Console.WriteLine(handler.Count);
                        break;
                    case "canhandle":
                        Console.WriteLine(handler.CanHandle(w[1]));
                        break;
                    case "alarm":
                        handler.PublishAlarmAddedNotification(
                            new Alarm(w[1], string.Join(" ", w.Skip(4)), DateTime.Now, int.Parse(w[2]), int.Parse(w[3])));
                        break;
                    default:
                        Console.WriteLine($"unknown request: {w[0]}");
                        break;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine($"{exc.GetType().Name}: {exc.Message.Split('\n')[0]}");
            }
        }
    }
}
