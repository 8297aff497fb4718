// Stand-in for the POS front host: reads the plug-in's settings from its config file, sets the
// plug-in context to its own services, creates the plug-in as the host does, and takes typed
// commands for what a cashier does. Usage: FrontHost [config file (LormeDor.Front.Broniboy.dll.config)]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;

namespace FrontHost
{
    public static class Program
    {
        private const string Help =
            "Commands:\n" +
            "  staff                                   the host's staff (# for courier)\n" +
            "  new <client>;<phone>;<city>;<street>;<house>;<prepay>;<item>=<price>x<amount>[;<item>=<price>x<amount>...]\n" +
            "  courier <order#> <staff#>               set or change the order's courier\n" +
            "  cook <order#>                           start cooking all its items\n" +
            "  close <order#> | cancel <order#>        close or cancel the order\n" +
            "  open <order#> | leave <order#>          open the order on the POS (the plug-in's changes wait) or leave it\n" +
            "  show [<order#>]                         status, courier, comment, actual delivery time\n" +
            "  quit";

        private static IFrontPlugin _plugin;
        private static string _shutdownReason;

        public static int Main(string[] args)
        {
            string config = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "LormeDor.Front.Broniboy.dll.config"));
            if (!File.Exists(config))
            {
                Console.Error.WriteLine($"No config file {config}");
                return 2;
            }
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            Console.WriteLine($"Front host stand-in; plug-in settings from {config}");

            var host = new Host(Path.Combine(AppContext.BaseDirectory, "data"), Console.Out);
            host.Install(Shutdown);
            Console.WriteLine(Help);

            var pluginType = typeof(LormeDor.Front.Broniboy.Broniboy).Assembly.GetTypes()
                .First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            _plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            if (_shutdownReason != null)
            {
                return Stop(1);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (!Run(host, line.Trim()))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"! {e.Message}");
                }
            }
            return Stop(0);
        }

        private static void Shutdown(string reason)
        {
            Console.WriteLine($"*** The plug-in asked to be shut down: {reason}");
            _shutdownReason = reason;
            if (_plugin != null)
            {
                Environment.Exit(Stop(1));
            }
        }

        private static int Stop(int code)
        {
            _plugin?.Dispose();
            Console.WriteLine("Plug-in disposed; host ends.");
            return code;
        }

        private static bool Run(Host host, string line)
        {
            string command = line.Split(' ')[0].ToLowerInvariant();
            string rest = line.Substring(command.Length).Trim();
            int Number(int i) => int.Parse(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)[i]);
            switch (command)
            {
                case "":
                    break;
                case "quit":
                case "exit":
                    return false;
                case "staff":
                    for (int i = 0; i < host.Staff.Count; i++)
                    {
                        Console.WriteLine($"  {i + 1}. {host.Staff[i].Name} (id {host.Staff[i].Id}, PIN {host.Staff[i].Pin})");
                    }
                    break;
                case "new":
                    var f = rest.Split(';').Select(x => x.Trim()).ToArray();
                    if (f.Length < 7)
                    {
                        throw new FormatException("new <client>;<phone>;<city>;<street>;<house>;<prepay>;<item>=<price>x<amount>...");
                    }
                    var items = f.Skip(6).Select(ParseItem).ToArray();
                    Console.WriteLine(host.CreateOrder(f[0], f[1], f[2], f[3], f[4], decimal.Parse(f[5], CultureInfo.InvariantCulture), items));
                    break;
                case "courier":
                    Console.WriteLine(host.SetCourier(Number(0), host.Staff[Number(1) - 1]));
                    break;
                case "cook":
                    Console.WriteLine(host.StartCooking(Number(0)));
                    break;
                case "close":
                    Console.WriteLine(host.Close(Number(0)));
                    break;
                case "cancel":
                    Console.WriteLine(host.Cancel(Number(0)));
                    break;
                case "open":
                    host.Open(Number(0));
                    break;
                case "leave":
                    host.Leave(Number(0));
                    break;
                case "show":
                    foreach (var order in rest.Length > 0 ? new[] { host.Find(Number(0)) } : host.Orders())
                    {
                        Console.WriteLine(order);
                    }
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
            return true;
        }

        private static ItemSpec ParseItem(string text)
        {
            int eq = text.LastIndexOf('=');
            var priceAmount = text.Substring(eq + 1).Split('x');
            return new ItemSpec(text.Substring(0, eq).Trim(),
                decimal.Parse(priceAmount[0], CultureInfo.InvariantCulture),
                priceAmount.Length > 1 ? decimal.Parse(priceAmount[1], CultureInfo.InvariantCulture) : 1);
        }
    }
}
