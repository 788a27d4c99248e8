using Client.Core.ViewModel.Specified;
using SDK.Backend.Model.Response;

namespace Client.Core.ViewModel.Helpers
{
    /// <summary>
    /// Shows the desktop notifications; the message arguments are resource keys.
    /// </summary>
    internal interface INotificationHelper
    {
        void Connected(CountryViewModel<Location> country, string ip);

        void Disconnected();

        void Error(string messageKey);

        void Success(string messageKey);
    }
}
