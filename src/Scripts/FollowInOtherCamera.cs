/*
 * Places this object, in edit mode too, where the followed object appears on screen in one camera,
 * mapped into another camera's world space, and only recomputes when the followed object moves.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FollowInOtherCamera : MonoBehaviour {

	public Transform followObject;
	public string fromCameraName;
	public string toCameraName;

	private Camera _fromCamera;
	private Camera _toCamera;
	private Vector3 _otherObjectPos = Vector3.zero;

	void Start () {
		_fromCamera = GameObject.Find(fromCameraName).GetComponent<Camera>();
		_toCamera = GameObject.Find(toCameraName).GetComponent<Camera>();
	}
	
	void Update () {
		if(followObject == null || _fromCamera == null || _toCamera == null){
			return;
		}

		if(_otherObjectPos != followObject.position){
			Vector3 temp = _fromCamera.WorldToScreenPoint(followObject.position);
			// The depth from the first camera is reused as the distance in front of the second
			// camera.
			Vector3 temp2 = _toCamera.ScreenToWorldPoint(temp);
			transform.position = temp2;
			_otherObjectPos = followObject.position;
		}
	}
}
