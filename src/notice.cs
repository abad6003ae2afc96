using UnityEngine;

public class notice : MonoBehaviour
{
	public GameObject rotateObject = null;
	public Vector3 rotateSpeed = new Vector3(0f, 20f, 10f);

	void Start ()
	{
		
	}
	
	void Update ()
	{
		// Speed is in degrees per second, scaled by frame time so rotation is independent of frame
		// rate.
		rotateObject.transform.Rotate (new Vector3 (Time.deltaTime * rotateSpeed.x, Time.deltaTime * rotateSpeed.y, Time.deltaTime * rotateSpeed.z));
	}

	void OnGUI ()
	{
		// Help text for the keys handled in IPDCalcurator.Update.
		GUI.Label (new Rect (40, 30, 500, 20), "[I] : IPD mode");
		GUI.Label (new Rect (40, 50, 500, 20), "[D] : Debug mode");
	}

}
