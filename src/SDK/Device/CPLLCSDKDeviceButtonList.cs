/*
 * A device shown as a list of buttons. It keeps its owner and device and builds its backing list
 * through newList, which a derived device may override to supply another kind of list.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        protected SDK.Extension.CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            // Owner and device are kept first, because newList may read them.
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        protected virtual SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            return new SDK.Extension.CPLLCSDKExtensionUIButtonList(thisOwner(), item, number);
        }

        protected ICPLLCOwner thisOwner() => owner;
        protected SOLNOTECListButtonsDevice thisDevice() => device;
        protected SOLNOTECBaseDevice thisItem() => device;
    }
}
