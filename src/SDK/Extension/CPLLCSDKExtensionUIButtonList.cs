/*
 * The UI lists of the SDK: a list of number buttons for one item, and the interlock list, whose
 * entries exclude each other so that choosing one drops the last.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly string item;
        protected readonly int number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            this.owner = owner;
            this.item = item;
            this.number = number;
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private volatile string current = null;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int scale, string item, int number)
            : base(owner, item, number)
        {}

        // The one current entry, null before any is chosen.
        public string Current => current;

        public void setMode(string mode) {
            current = mode;
        }
    }
}
