#pragma warning disable 1591

using System.ComponentModel;

namespace NsdWatchdog {
    public partial class NsdWatchdog {
		 
		private IContainer components = null;
 
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			} 
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		 
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}

		#endregion
    }
}
#pragma warning restore
