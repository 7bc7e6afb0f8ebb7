/*
 * Plays two intro clips through a VideoPlayer drawn on the camera's near plane. Meanwhile
 * MainMenuScene loads in the background with activation held back. The end of the first clip
 * schedules the second after half a second. The end of the second releases the load, and
 * LoadSceneMode.Single then replaces the intro scene.
 */
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.SceneManagement;

public class IntroVideoPlayer : MonoBehaviour 
{
	VideoPlayer vPlayer;
	public VideoClip belroRaIntro;
	public VideoClip welsaliaSoftwareIntro;

	public Camera mainCamera;

	private AsyncOperation _loadingOperation;

	// Use this for initialization
	void Start () 
	{
		vPlayer = gameObject.AddComponent<VideoPlayer>();

		vPlayer.clip = belroRaIntro;
		vPlayer.isLooping = false;
		vPlayer.renderMode = VideoRenderMode.CameraNearPlane;
		vPlayer.targetCamera = mainCamera;
		// With looping off, loopPointReached fires at the end of each clip, and EndReached tells
		// the two apart by the current clip.
		vPlayer.loopPointReached += EndReached;
		vPlayer.Play();

        _loadingOperation = SceneManager.LoadSceneAsync("MainMenuScene", LoadSceneMode.Single);
        _loadingOperation.allowSceneActivation = false;
    }

    void EndReached(VideoPlayer vPlayer)
    {
        if (vPlayer.clip == belroRaIntro)
        {
            StartCoroutine(PlayNextVideo(0.5f));
        }
        else
        {
            _loadingOperation.allowSceneActivation = true;
        }
    }

    public void SceneLoaded(Scene s, LoadSceneMode mode)
    {
        SceneManager.UnloadSceneAsync("IntroBelroRa");
        SceneManager.sceneLoaded -= SceneLoaded;
    }

    System.Collections.IEnumerator PlayNextVideo(float time)
    {
        yield return new WaitForSeconds(time);

        vPlayer.clip = welsaliaSoftwareIntro;
        vPlayer.Play();

        yield return new WaitForEndOfFrame();
    }
}
