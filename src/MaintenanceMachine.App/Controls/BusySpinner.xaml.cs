namespace MaintenanceMachine.App.Controls;

public partial class BusySpinner { public BusySpinner() => InitializeComponent(); }
