using Commissioning.Models;

namespace TeltaBex;

/// <summary>
/// An existing SVR request, shown read-only by SVRRequestPage's own LoadRequest.
/// </summary>
public class SVRInfoPage : SVRRequestPage
{
    private readonly SVRViableDevices mDevice;

    public SVRInfoPage(SVRViableDevices Device) : base(Device)
    {
        mDevice = Device;
    }

    public new async void LoadData()
    {
        mTypes = await App.Instance.Api.SvrApi.GetSVRApprovalTypes(mDevice.AssetID) ?? new List<SVRAvailableTypes>();
        // The form is filled first: the move to the summary validates its first page.
        base.LoadData();
        LoadRequest(mDevice);
    }
}
