namespace MaintenanceMachine.App.Services;

public interface IUrlOpener
{
    void Open(string url);
}
