namespace CalsaLia.Model
{
    /// <summary>
    /// The data service that the view-model locator registers; no view model asks anything of it.
    /// </summary>
    public interface IDataService
    {
    }

    /// <summary>
    /// The data service of the connected devices (registered by ViewModelLocator).
    /// </summary>
    public class DeviceDataService : IDataService
    {
    }
}
