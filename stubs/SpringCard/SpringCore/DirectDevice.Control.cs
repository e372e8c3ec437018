// Stand-in for the Control accessor of SpringCard.SpringCore.Direct.DirectDevice (device.Control.X): each part adds
// the members its code calls, acting on the simulated reader.
namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		public ControlI Control { get; private set; }

		public partial class ControlI
		{
			internal readonly DirectDevice device;

			internal ControlI(DirectDevice device)
			{
				this.device = device;
			}
		}
	}
}
