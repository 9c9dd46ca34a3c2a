// Stand-in for .NET Reflector's host program: it loads an add-in, serves it the command bars, the
// assembly browser and the assembly cache, makes an item active and clicks a command, as a user
// would. Not the real product.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Reflector
{
	public class Host : IServiceProvider, ICommandBarManager, IAssemblyBrowser, IAssemblyCache
	{
		public static readonly string[] Menus =
		{
			"Browser.TypeDeclaration", "Browser.MethodDeclaration", "Browser.FieldDeclaration",
			"Browser.PropertyDeclaration", "Browser.EventDeclaration"
		};

		private readonly List<IPackage> packages = new List<IPackage>();

		public IDictionary<string, CommandBar> CommandBars { get; } = Menus.ToDictionary(menu => menu, menu => new CommandBar());

		public object ActiveItem { get; set; }

		public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

		/// <summary>Creates and loads every package in the add-in assembly.</summary>
		public void Load(string addInPath)
		{
			foreach (Type type in Assembly.LoadFrom(addInPath).GetTypes())
			{
				if (type.IsAbstract || !typeof(IPackage).IsAssignableFrom(type)) continue;
				IPackage package = (IPackage) Activator.CreateInstance(type, true);
				package.Load(this);
				packages.Add(package);
			}
		}

		public void Unload()
		{
			foreach (IPackage package in packages) package.Unload();
			packages.Clear();
		}

		/// <summary>
		/// Makes a type (Ns.Type, Ns.Outer+Inner) or member (Ns.Type.Member, the first of that name)
		/// active and returns the menu of its kind, or null when it is not in the assembly.
		/// </summary>
		public string Select(string assemblyPath, string name)
		{
			Assembly assembly = Assembly.LoadFrom(assemblyPath);
			Type found = assembly.GetType(name);
			if (found != null)
			{
				ActiveItem = ReflectionModel.GetDeclaration(found);
				return "Browser.TypeDeclaration";
			}
			const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			for (int i = name.LastIndexOf('.'); i > 0; i = name.LastIndexOf('.', i - 1))
			{
				Type type = assembly.GetType(name.Substring(0, i));
				string memberName = name.Substring(i + 1);
				// Mono's GetMember(".ctor") gives the static constructor too, so the name is matched again.
				MemberInfo member = type?.GetMember(memberName, all).FirstOrDefault(m => m.Name == memberName && !(m is Type));
				if (member == null) continue;
				ActiveItem = ReflectionModel.GetDeclaration(member);
				string kind = member is MethodBase ? "Method" : member.MemberType.ToString();
				return "Browser." + kind + "Declaration";
			}
			return null;
		}

		/// <summary>Clicks the button with this caption in the menu; false when there is none.</summary>
		public bool Click(string menu, string caption)
		{
			CommandBarButton button = CommandBars[menu].Items.OfType<CommandBarButton>().FirstOrDefault(b => b.Text == caption);
			button?.Click(button, EventArgs.Empty);
			return button != null;
		}

		public void PrintMenus()
		{
			foreach (string menu in Menus)
			{
				Console.WriteLine(menu + ":");
				foreach (ICommandBarItem item in CommandBars[menu].Items) Console.WriteLine("  " + item);
			}
		}

		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("Usage: Reflector.exe <add-in.dll> <assembly.dll> <item> [<caption>]");
				return 1;
			}
			Trace.Listeners.Add(new ConsoleTraceListener());
			Host host = new Host();
			host.Load(args[0]);
			host.PrintMenus();
			string menu = host.Select(args[1], args[2]);
			if (menu == null)
			{
				Console.WriteLine("Item not found: " + args[2]);
			}
			else if (args.Length > 3)
			{
				Console.WriteLine("Clicking '{0}' on {1}", args[3], args[2]);
				try
				{
					if (!host.Click(menu, args[3])) Console.WriteLine("No command '{0}' in {1}", args[3], menu);
				}
				catch (Exception exception)
				{
					// As Reflector reports a failing add-in.
					Console.WriteLine(exception);
				}
			}
			host.Unload();
			host.PrintMenus();
			return 0;
		}
	}
}
