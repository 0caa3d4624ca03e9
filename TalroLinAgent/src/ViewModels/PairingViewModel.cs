/*
 * Pairs this computer using a code entered by the person. It points the API at the default base
 * URL and sends the trimmed code with the local device name. On success it records the pairing in
 * the shared context and appends a log line; on failure it shows the API's error text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Agent.Services;

namespace TalroLin.Agent.ViewModels;

public partial class PairingViewModel : PageViewModel
{
    public PairingViewModel(AgentContext ctx) : base(ctx) { }

    [ObservableProperty] private string _code = "";

    [RelayCommand]
    private async Task PairAsync()
    {
        // Blank or whitespace-only codes are rejected before any network call is made.
        if (string.IsNullOrWhiteSpace(Code))
        {
            SetMessage("Enter the code shown on the website.");
            return;
        }

        IsBusy = true;
        SetMessage("Pairing...");
        var url = TalroLinApi.DefaultBaseUrl;
        Ctx.Api.BaseUrl = url;
        var (response, error) = await Ctx.Api.PairAsync(Code.Trim(), DeviceName.Get());
        IsBusy = false;
        if (response is null)
        {
            SetMessage(error ?? "Pairing failed.", true);
            return;
        }
        Ctx.MarkPaired(response, url);
        Ctx.Append("Paired this computer as \"" + DeviceName.Get() + "\"");
    }
}
