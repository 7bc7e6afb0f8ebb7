/*
 * Grows a three-text table row once when Text3's best-fit font ends up smaller than Text1's.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class TableItem : MonoBehaviour
{
    public Text Text1;
    public Text Text2;
    public Text Text3;

    public void Start()
    {
        StartCoroutine(FontSize());
    }

    private IEnumerator FontSize()
    {
        yield return new WaitForFixedUpdate();
        // The best-fit size stays 0 until the text has been laid out.
        yield return new WaitUntil(() => Text3.cachedTextGenerator.fontSizeUsedForBestFit > 0);

        int fontSize = Mathf.CeilToInt(Text3.cachedTextGenerator.fontSizeUsedForBestFit);

        // For example, with Text3 fitted at 12 and Text1 at 14, the row and Text3 both gain 20
        // units of height.
        if(fontSize < Text1.cachedTextGenerator.fontSizeUsedForBestFit)
        {
            gameObject.GetComponent<LayoutElement>().preferredHeight += 20;
            Text3.GetComponent<RectTransform>().sizeDelta += new Vector2(0, 20);
        }
    }
}
