/*
 * Forwards the animation callback AfterAnimation to the assigned TopBar's MoneyEffect.
 */
using UnityEngine;

public class MoneyEffect : MonoBehaviour
{
	public TopBar topBar;

	public void AfterAnimation()
	{
		topBar.MoneyEffect();
	}
}
