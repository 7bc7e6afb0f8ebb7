/*
 * Plays two intro movies in sequence on a RawImage using MovieTexture. Awake shows the first movie
 * and Start plays it. Update switches to the second movie and its audio once the first stops. When
 * both have stopped, Update writes vSyncPrevCount into QualitySettings.vSyncCount.
 */
using System.Collections;


using UnityEngine.SceneManagement;
using UnityEngine.Video;
using UnityEngine;
using UnityEngine.UI;

public class IntroBelroRa : MonoBehaviour 
{
	[SerializeField] MovieTexture		movieBelroRa;
	[SerializeField] MovieTexture		movieWelsaliaSoftware;
	[SerializeField] AudioSource audioWelsaliaSoftware;
	[SerializeField] RawImage				  welsaliaSoftwareRawImage;

	private AsyncOperation _loadingOperation;

	void Awake () 
	{
		GetComponent<RawImage>().texture = movieBelroRa;
	}

	int vSyncPrevCount;
	bool playNextVideo = false;

	bool playVideo = false;

	// Use this for initialization
	void Start ()
	{
		if( movieBelroRa != null )
		{
			movieBelroRa.Play();
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
		// playNextVideo makes the switch happen only once. After it is set, this branch is never
		// taken again.
		if( movieBelroRa.isPlaying == false && playNextVideo == false )
		{
			playNextVideo = true;

			GetComponent<RawImage>().texture = movieWelsaliaSoftware;

			movieWelsaliaSoftware.Play();
			audioWelsaliaSoftware.Play();
		}
		else if( movieBelroRa.isPlaying == false && movieWelsaliaSoftware.isPlaying == false && playNextVideo == true )
		{
			// Runs on every frame once both movies have ended.
			UnityEngine.QualitySettings.vSyncCount = vSyncPrevCount;
		}
	}

	/// <summary>
	/// Unsubscribes first so it runs once, then unloads the intro scene and lets the pending load
	/// activate.
	/// </summary>
	public void SceneLoaded(Scene s, LoadSceneMode mode)
	{
		SceneManager.sceneLoaded -= SceneLoaded;
		SceneManager.UnloadSceneAsync( "IntroBelroRa" );
		_loadingOperation.allowSceneActivation = true;
	}

	IEnumerator WaitAndPlay( float waitTime )
	{
		movieBelroRa.Pause();

		yield return new WaitForSeconds(waitTime);

		movieBelroRa.Play();
	}
}
