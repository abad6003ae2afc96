using UnityEngine;

class ImageGrabber : Leap.Listener
{
	public Leap.Image leftImage = null;
	public Leap.Image rightImage = null;

	public override void OnInit (Leap.Controller controller)
	{
	}

	public override void OnConnect (Leap.Controller controller)
	{
	}

	public override void OnDisconnect (Leap.Controller controller)
	{
	}

	public override void OnExit (Leap.Controller controller)
	{
	}

	public override void OnFrame (Leap.Controller controller)
	{
		// The listener callback fills these fields; UpdateFrame reads them on Unity's thread,
		// holding the same lock so both come from one frame.
		Leap.Frame frame = controller.Frame ();

		// Index 0 is used as the left camera and index 1 as the right.
		lock (this) {
			leftImage = frame.Images [0];
			rightImage = frame.Images [1];
		}
	}
}
