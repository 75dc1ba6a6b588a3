/*
 * Window drawn as a card. It takes the application's CardWindowStyle when that resource exists,
 * and it closes on a plain Escape or on its close button. It also applies UI scaling and
 * drag-to-move to named parts of its template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace PdfAnnotator;
public class CardWindow : Window
{
	public static readonly DependencyProperty CardWidthProperty = DependencyProperty.Register("CardWidth", typeof(double), typeof(CardWindow), new PropertyMetadata(double.NaN));
	public double CardWidth
	{
		get { return (double)GetValue(CardWidthProperty); }
		set { SetValue(CardWidthProperty, value); }
	}
	public CardWindow()
	{
		if (System.Windows.Application.Current?.TryFindResource("CardWindowStyle") is Style style)
		{
			Style = style;
		}
		KeyDown += delegate(object _, KeyEventArgs e)
		{
			if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None && !e.Handled)
			{
				e.Handled = true;
				Close();
			}
		};
	}
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// Scaling is attached only when the scale is more than 0.001 away from 1. Any part the
		// template lacks is skipped.
		if (GetTemplateChild("PART_Root") is FrameworkElement root && Math.Abs(UiScale.Value - 1.0) > 0.001)
		{
			UiScale.Attach(root);
		}
		if (GetTemplateChild("PART_Card") is UIElement card)
		{
			card.MouseLeftButtonDown += Card_MouseLeftButtonDown;
		}
		if (GetTemplateChild("PART_Close") is Button button)
		{
			button.Click += delegate
			{
				Close();
			};
		}
	}
	private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState != MouseButtonState.Pressed)
		{
			return;
		}
		// DragMove throws InvalidOperationException when the left button is no longer down, and
		// that case is ignored here.
		try
		{
			DragMove();
		}
		catch (InvalidOperationException)
		{
		}
	}
}
