// Stand-in for .NET Reflector's add-in API: only the members that the add-in calls, plus the plain
// command bars behind them. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace Reflector
{
	public interface IPackage
	{
		void Load(IServiceProvider serviceProvider);
		void Unload();
	}

	public interface ICommandBarManager
	{
		IDictionary<string, CommandBar> CommandBars { get; }
	}

	public interface IAssemblyBrowser
	{
		object ActiveItem { get; set; }
	}

	public interface IAssemblyCache
	{
	}

	public interface ICommandBarItem
	{
	}

	public interface ICommandBarSeparator : ICommandBarItem
	{
	}

	public interface ICommandBarButton : ICommandBarItem
	{
	}

	public class CommandBar
	{
		public CommandBarItemCollection Items { get; } = new CommandBarItemCollection();
	}

	/// <summary>
	/// The items of one command bar, in the order they were added.
	/// </summary>
	public class CommandBarItemCollection : Collection<ICommandBarItem>
	{
		public ICommandBarSeparator AddSeparator()
		{
			CommandBarSeparator separator = new CommandBarSeparator();
			Add(separator);
			return separator;
		}

		public ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler)
		{
			CommandBarButton button = new CommandBarButton { Text = text, Image = image, Click = clickHandler };
			Add(button);
			return button;
		}
	}

	public class CommandBarSeparator : ICommandBarSeparator
	{
		public override string ToString() => "----";
	}

	public class CommandBarButton : ICommandBarButton
	{
		public string Text { get; set; }
		public Image Image { get; set; }
		public EventHandler Click { get; set; }

		public override string ToString() => Text + (Image == null ? "" : " [image " + Image.Width + "x" + Image.Height + "]");
	}
}
