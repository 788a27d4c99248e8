namespace Client.Core.ViewModel.Specified
{
    /// <summary>
    /// Marks a country entry of the location list, whatever location type it carries.
    /// </summary>
    public interface ICountryViewModel
    {
    }
}
