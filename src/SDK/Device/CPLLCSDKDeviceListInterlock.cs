/*
 * Specializes the button-list device so its backing list is an interlock list, then reads that
 * list's current selection and forwards mode changes to it.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, 
            string item, int number = 10) : base(owner, device, item, number)
        {}
        /// <summary>
        /// Supplies an interlock list built from the device's coverType, the fixed value 100, the
        /// item and the count.
        /// </summary>
        protected override SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            onConsole?.Invoke($"CPLLCSDKDeviceListText.newList: {thisItem().Name}: item {item} - number {number}");
            return new SDK.Extension.CPLLCSDKExtensionUIListInterlock(thisOwner(), thisDevice().coverType,
                100, item, number);
        }
        public string Current {
            // Yields an empty string when _list is not an interlock list or its Current is null.
            get { return (_list as SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }

        }
        /// <summary>
        /// The mode is always logged but reaches the list only when _list is an interlock list.
        /// </summary>
        public void setMode(string mode) {
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock." + thisItem().Name + ": setMode: " + mode);
            (_list as SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
