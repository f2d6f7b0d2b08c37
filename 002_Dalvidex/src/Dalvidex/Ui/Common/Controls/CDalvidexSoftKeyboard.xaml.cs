/*
 * Builds an on-screen keyboard page at runtime and forwards each key press to whatever element is
 * set as the target, as long as that element implements IDalvidexKeyboardTarget. Key buttons are
 * generated from character strings into panels declared in the markup. Letter, digit and space
 * keys send their button content as a character, the delete key calls Backspace, and the close key
 * hides the hosting flyout before telling the target. Shift flips a flag and relabels the three
 * letter rows in place, so the buttons created in the constructor are reused rather than rebuilt.
 */
using System;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using System.Runtime.InteropServices.WindowsRuntime;

using Dalvidex.Css;

namespace Dalvidex.Ui.Common.Controls
{
	public sealed partial class CDalvidexSoftKeyboard : Page, IDisposable
	{
		private CDalvidexWrtAppBase m_uiapp;
		private FrameworkElement m_target;

        private Flyout m_container;

		private Button m_btShift;
		private Button m_space;
		private Button m_del;
		private Button m_close;

		private const string m_strNumbers = "1234567890";
		/// <summary>
		/// Each upper string is matched position by position with its lower string. ChangeKeys
		/// indexes it by the button's position in the row, so a row built from a 10-character lower
		/// string needs at least 10 upper characters, or the indexer throws.
		/// </summary>
		private const string m_strQUpper = "QWERTYUIOP";
		private const string m_strQLower = "qwertyuiop";
		private const string m_strAUpper = "ASDFGHJKL;";
		private const string m_strALower = "asdfghjkl:";
		private const string m_strZUpper = "ZXCVBNM,.";
		private const string m_strZLower = "zxcvbnm<>";

		private bool m_bShift = false;

		public CDalvidexSoftKeyboard( CDalvidexWrtAppBase UiApp, Flyout Container )
		{
			// This must run before CreateKeys, because the panels that receive the buttons
			// (numbers, rowq, rowa, rowz, ctl) come from the markup.
			this.InitializeComponent();

			m_uiapp = UiApp;
            m_container = Container;

			CreateKeys();
		}

		public FrameworkElement Target
		{
			get { return m_target; }
			set { m_target = value; }
		}

		/// <summary>
		/// Lets go of the target and the pop-up, and unhooks the function keys.
		/// </summary>
		public void Dispose()
		{
			m_btShift.Click -= OnShift;
			m_space.Click -= OnKeyClick;
			m_del.Click -= OnDelete;
			m_close.Click -= OnClose;
			m_target = null;
			m_container = null;
			m_uiapp = null;
		}

		private void CreateKeys()
		{
			// The letter rows are built from the lower-case strings, which matches m_bShift
			// starting as false.
			CreateKeys( numbers, m_strNumbers );

			CreateKeys( rowq, m_strQLower );
			CreateKeys( rowa, m_strALower );
			CreateKeys( rowz, m_strZLower );

			CreateControlKeys();
		}

		private void CreateControlKeys()
		{
			m_btShift = new Button() {
				BorderBrush = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ), 
                    BorderThickness = new Thickness( 1 ), 
				    Foreground = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ), 
				    Content = "SH", 
                    Width = 70, 
				    Height = 40, 
				    Margin = new Thickness( 1 ) };

			m_btShift.Click += OnShift;
			this.ctl.Children.Add( m_btShift );

			m_space = new Button() {
				BorderBrush = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
				BorderThickness = new Thickness( 1 ),
				Foreground = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
				Content = " ",
				Width = 200,
				Height = 40,
				Margin = new Thickness( 1 ) };

			// Space reuses the ordinary key handler; its " " content converts to a single space
			// character.
			m_space.Click += OnKeyClick;
			this.ctl.Children.Add( m_space );

			m_del = new Button() {
				BorderBrush = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
				BorderThickness = new Thickness( 1 ),
				Foreground = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
				Content = "<=",
                Width = 40,
				Height = 40,
				Margin = new Thickness( 1 ) };

			m_del.Click += OnDelete;
			this.ctl.Children.Add( m_del );

			m_close = new Button() {
				BorderBrush = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
				BorderThickness = new Thickness( 1 ),
				Foreground = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
				Content = "x",
				Width = 40,
				Height = 40,
				Margin = new Thickness( 1 ) };

			m_close.Click += OnClose;
			this.ctl.Children.Add( m_close );
		}

		private void OnDelete( object sender, RoutedEventArgs e )
		{
			IDalvidexKeyboardTarget itm;

			// With no target, or one that does not implement IDalvidexKeyboardTarget, the click is
			// ignored.
			if( m_target is IDalvidexKeyboardTarget )
			{
				itm = m_target as IDalvidexKeyboardTarget;
				itm.Backspace();
			}           
		}

		private void OnShift( object sender, RoutedEventArgs e )
		{
			// Each press toggles the case, so two presses return the rows to lower case.
			m_bShift = !m_bShift;

			ChangeKeys();
		}

		private void ChangeKeys()
		{
			int i;
			Button bt;

			String str = m_bShift ? m_strQUpper : m_strQLower;

			for( i = 0; i < rowq.Children.Count; i++ )
			{
				bt = rowq.Children[i] as Button;
				// The content becomes a char, which OnKeyClick can pass straight through
				// Convert.ToChar.
				bt.Content = str[i];
			}

			str = m_bShift ? m_strAUpper : m_strALower;

			for( i = 0; i < rowa.Children.Count; i++ )
			{
				bt = rowa.Children[i] as Button;
				bt.Content = str[i];
			}

			str = m_bShift ? m_strZUpper : m_strZLower;

			for( i = 0; i < rowz.Children.Count; i++ )
			{
				bt = rowz.Children[i] as Button;
				bt.Content = str[i];
			}
		}

		private void OnClose( object sender, RoutedEventArgs e )
		{
			IDalvidexKeyboardTarget itm;

			// The flyout is hidden even when there is no target, and only a keyboard target is
			// then notified.
			m_container.Hide();

			if( m_target is IDalvidexKeyboardTarget )
			{
				itm = m_target as IDalvidexKeyboardTarget;
				itm.KeyboardHidden();
			}
		}

		private void CreateKeys( StackPanel Panel, string Keys )
		{
			foreach( char key in Keys )
			{
				// Content is the char itself, not a string; this is the value OnKeyClick converts
				// back when the key is pressed.
				Button bt = new Button() { 
					BorderBrush = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
					BorderThickness = new Thickness( 1 ),
					Foreground = CDalvidexColorUtils.GetSolidColorBrush( Colors.White ),
					Content = key, 
                    Width = 40, 
					Height = 40, 
					Margin = new Thickness( 1 ) };

				bt.Click += OnKeyClick;

				Panel.Children.Add( bt );
			}
		}

		private void OnKeyClick( object sender, RoutedEventArgs e )
		{
			IDalvidexKeyboardTarget itm;

			Button bt = sender as Button;

			if( m_target is IDalvidexKeyboardTarget )
			{
				itm = m_target as IDalvidexKeyboardTarget;
				// Convert.ToChar accepts either the char content of a generated key or the
				// one-character string on the space key.
				itm.SendChar( Convert.ToChar( bt.Content ) );
			}
		}

		/// <summary>
		/// This has the same effect as setting Target; a later call replaces the earlier element.
		/// </summary>
		public void BindToControl( FrameworkElement Target )
		{
			m_target = Target;
		}

		private void DisconnectKeyEvents( StackPanel Panel )
		{
			foreach( FrameworkElement fe in Panel.Children )
			{
				Button bt = fe as Button;
				bt.Click -= OnKeyClick;
			}
		}
    }
}
