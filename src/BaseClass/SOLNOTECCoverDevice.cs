/*
 * A cover (shade, blind, curtain) as plain data: its position from 0 closed to 1 open, its motion
 * state and what it can do, with the commands a driver implements. positionScale maps the device's
 * own position range onto 0..1.
 */

namespace SOLNOTEC.BaseClass
{
	public enum SOLNOTECMoveState
	{
		unknown,
		opening,
		closing,
		opened,
		closed,
		stopped,
	}

	public enum SOLNOTECCoverCat
	{
		shade,
	}

	public class SOLNOTECPositionScale
	{
		public double			deviceMin				{ get; set; } = 0.0;
		public double			deviceMax				{ get; set; } = 1.0;

		// deviceMin gives 0 and deviceMax gives 1, linearly between them.
		public double fromDevice(double v)
		{
			return (v - deviceMin) / (deviceMax - deviceMin);
		}
	}

	public abstract class SOLNOTECCoverDevice : SOLNOTECBaseDevice
	{
		public double			position				{ get; set; } = 0.0;
		public SOLNOTECMoveState	state				{ get; set; } = SOLNOTECMoveState.unknown;
		public bool				isMoving				{ get { return state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing; } }
		public bool				isOn					{ get; set; } = false;
		public bool				hasPosition				{ get; set; } = false;
		public bool				hasStop					{ get; set; } = false;
		public bool				hasTransition			{ get; set; } = false;
		public SOLNOTECCoverCat	Category				{ get; set; } = SOLNOTECCoverCat.shade;
		public SOLNOTECPositionScale	positionScale	{ get; } = new SOLNOTECPositionScale();

		public abstract void setOpen();
		public abstract void setClose();
		public abstract void setStop();
		public abstract void setPosition(double value);
	}
}
