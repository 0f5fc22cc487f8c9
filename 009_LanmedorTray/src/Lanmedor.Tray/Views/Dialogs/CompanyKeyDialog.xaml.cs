namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows;
using System.Windows.Controls;
using Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>
/// Code-behind for the key-change dialog. The key <see cref="PasswordBox"/> is read straight
/// into the test call and never assigned to the view model.
/// </summary>
internal sealed partial class CompanyKeyDialog : UserControl
{
	private CompanyKeyDialogViewModel? vm;
	private bool clearing;

	/// <summary>
	/// Initializes a new instance of the <see cref="CompanyKeyDialog"/> class.
	/// </summary>
	public CompanyKeyDialog()
	{
		this.InitializeComponent();
		this.DataContextChanged += this.OnDataContextChanged;
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (this.vm is not null)
		{
			this.vm.ClearKeyRequested -= this.OnClearKeyRequested;
		}

		this.vm = e.NewValue as CompanyKeyDialogViewModel;

		if (this.vm is not null)
		{
			this.vm.ClearKeyRequested += this.OnClearKeyRequested;
		}
	}

	private void OnTestKey(object sender, RoutedEventArgs e)
	{
		this.vm?.TestKeyAsync(this.KeyBox.Password);
	}

	private void OnKeyChanged(object sender, RoutedEventArgs e)
	{
		if (!this.clearing)
		{
			this.vm?.KeyEdited();
		}
	}

	private void OnClearKeyRequested(object? sender, EventArgs e)
	{
		this.clearing = true;
		try
		{
			this.KeyBox.Clear();
		}
		finally
		{
			this.clearing = false;
		}
	}
}
