/*
 * A static entry point creates a companion that pairs a mascot window with a chat form, created on
 * first use, and both share one server built from settings. Callers hold the companion only as an
 * IDisposable and query or reveal it through helpers that ignore other objects. Clicking the
 * mascot toggles the chat, hiding the mascot hides both, and moving it makes the chat follow. Chat
 * events reach the mascot page as messages, and disposal closes the chat before the mascot.
 */
using System;
using System.Windows.Forms;
using Pip.Util;

namespace Pip.View;

public static class PipView
{
	public static Func<string> About { get; set; }

	public static Func<string> StartServer { get; set; }

	public static IDisposable Show(IWin32Window owner, string folder)
	{
		return new PipCompanion(owner, folder);
	}

	public static bool IsVisible(IDisposable pip)
	{
		return pip is PipCompanion pipCompanion && pipCompanion.Visible;
	}

	public static void Reveal(IDisposable pip)
	{
		if (pip is PipCompanion pipCompanion)
		{
			pipCompanion.Reveal();
		}
	}
}
internal sealed class PipCompanion : IDisposable
{
	private readonly IWin32Window _owner;

	private readonly string _folder;

	private readonly PipWindow _mascot;

	private readonly PipServer _server = PipServer.FromSettings();

	private PipChatForm _chat;

	public bool Visible
	{
		get
		{
			// A disposed mascot counts as hidden.
			if (!_mascot.IsDisposed)
			{
				return _mascot.Visible;
			}
			return false;
		}
	}

	public PipCompanion(IWin32Window owner, string folder)
	{
		_owner = owner;
		_folder = folder;
		_mascot = new PipWindow(folder, owner, _server);
		_mascot.Clicked += delegate
		{
			// Errors are logged so they do not escape the click handler.
			try
			{
				ToggleChat();
			}
			catch (Exception ex)
			{
				Logger.AppendLog(Messages.bP() + ex);
			}
		};
		_mascot.HideRequested += delegate
		{
			_chat?.Hide();
			_mascot.Hide();
		};
		_mascot.LocationChanged += delegate
		{
			_chat?.Follow(_mascot.Bounds);
		};
		_mascot.Show(WindowLocator.ResolveOwnerWindow(owner));
		Logger.AppendLog(Messages.bk() + _server.Base + Messages.bL() + WindowLocator.DescribeWindow(owner));
	}

	public void Reveal()
	{
		if (!_mascot.IsDisposed && !_mascot.Visible)
		{
			// The owner is resolved again, since it may no longer be a live window.
			_mascot.Show(WindowLocator.ResolveOwnerWindow(_owner));
			_mascot.PostToPage(new MascotMessage<string>(Messages.bl()));
		}
	}

	private void ToggleChat()
	{
		// A chat form disposed elsewhere is dropped so a new one is built below.
		if (_chat != null && _chat.IsDisposed)
		{
			_chat = null;
		}
		if (_chat != null && _chat.Visible)
		{
			_chat.Hide();
			return;
		}
		Logger.AppendLog(Messages.bM() + ((_chat != null) ? Messages.bm() : Messages.bN()) + Messages.bL() + WindowLocator.DescribeWindow(_owner) + Messages.N());
		if (_chat == null)
		{
			// Handlers are attached only when the form is created. A reused form keeps them.
			_chat = new PipChatForm(_folder, _owner, _server);
			_chat.PipLook += delegate(string state, string mood)
			{
				_mascot.PostToPage(new MascotStateMessage<string, string>(Messages.bp(), state));
				// A null mood sends only the state message.
				if (mood != null)
				{
					_mascot.PostToPage(new MascotMoodMessage<string, string>(Messages.bQ(), mood));
				}
			};
			_chat.AnsweredWhileHidden += delegate
			{
				_mascot.PostToPage(new MascotMessage<string>(Messages.bq()));
			};
			_chat.MenuWords += delegate(System.Collections.Generic.IReadOnlyDictionary<string, string> words)
			{
				// Labels are skipped once the mascot is disposed.
				if (!_mascot.IsDisposed)
				{
					_mascot.ApplyMenuLabels(words);
				}
			};
		}
		_mascot.PostToPage(new MascotMessage<string>(Messages.bn()));
		_chat.ShowBeside(_mascot.Bounds);
	}

	public void Dispose()
	{
		// Each window closes in its own try, so a failure on the chat still lets the mascot close.
		try
		{
			if (_chat != null && !_chat.IsDisposed)
			{
				_chat.CloseForGood();
				_chat.Dispose();
			}
		}
		catch (Exception ex)
		{
			Logger.AppendLog(Messages.bO() + ex.Message);
		}
		_chat = null;
		try
		{
			if (!_mascot.IsDisposed)
			{
				_mascot.Close();
				_mascot.Dispose();
			}
		}
		catch (Exception ex)
		{
			Logger.AppendLog(Messages.bo() + ex.Message);
		}
	}
}
