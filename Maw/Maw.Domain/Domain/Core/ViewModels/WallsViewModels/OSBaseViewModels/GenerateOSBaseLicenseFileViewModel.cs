using System.Collections.Generic;

namespace Maw.Domain.Core.ViewModels.WallsViewModels.OSBaseViewModels
{
    /// <summary>The device keys of a machine and the name of the licence file to make for them.</summary>
    public class GenerateOSBaseLicenseFileViewModel
    {
        public List<string> Keys { get; set; }

        public string FileName { get; set; }
    }
}
