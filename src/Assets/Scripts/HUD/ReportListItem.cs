/*
 * Displays one report line: an icon, a localized name, floored amount and earning totals, and a
 * graph that expands on click. SetData replaces the totals and AddData adds to them, and both
 * refresh the text. A click toggles a graph that OwnersBuildingModal supplies for the row's stored
 * name.
 */
using System.Collections;

using I2.Loc;

using UnityEngine;
using UnityEngine.UI;

public class ReportListItem : MonoBehaviour
{
	[Header("HUD Objects")]
	public Image Icon;
	public Text Name;
	public Text Amount;
	public Text Earning;
	public Transform GraphHolder;

	string m_sName;
	float m_fAmount;
	float m_fEarning;
	bool m_bShowGraph;

	public bool GetShowGraph()
	{
		return m_bShowGraph;
	}

	public string GetName()
	{
		return m_sName;
	}

	public void SetData(Sprite spriteIcon, string sName, float fAmount, float fEarning)
	{
		m_fAmount = fAmount;
		m_fEarning = fEarning;
		m_sName = sName;
		RefreshUI(spriteIcon, sName);
	}

	public void AddData(float fAmount, float fEarning)
	{
		m_fAmount += fAmount;
		m_fEarning += fEarning;
		RefreshUI();
	}

	/// <summary>
	/// Icon and name change only when passed. The name is translated, then every "- {0}" or "{0}"
	/// is removed, and dashes are stripped when the text still contains "WALLET.Pay.BuingMachine".
	/// An amount flooring to 0 shows empty, so 0.7 shows nothing. Earnings always show, and
	/// FloorToInt rounds down, so -3.2 shows -4.
	/// </summary>
	public void RefreshUI(Sprite spriteIcon = null, string sName = null)
	{
		if (spriteIcon != null)
		{
			Icon.sprite = spriteIcon;
		}

		if (sName != null)
		{
			Name.text = LocalizationManager.GetTermTranslation(sName);
		}

		if (Name.text.Contains("{0}"))
		{
			string sFinalString = Name.text.Replace("- {0}", string.Empty);
			sFinalString = sFinalString.Replace("{0}", string.Empty);
			Name.text = sFinalString;
		}

		if (Name.text.Contains("WALLET.Pay.BuingMachine"))
		{
			string sFinalString = Name.text.Replace("-", string.Empty);
			Name.text = sFinalString;
		}

		Amount.text = (Mathf.FloorToInt(m_fAmount) == 0 ? string.Empty : Mathf.FloorToInt(m_fAmount).ToString());
		Earning.text = Mathf.FloorToInt(m_fEarning).ToString();
	}

	/// <summary>
	/// The holder is hidden at once, and a graph is fetched and reparented only when expanding.
	/// Collapsing passes a null graph, so only the holder is hidden again.
	/// </summary>
	public void ReportOnClick()
	{
		m_bShowGraph = !m_bShowGraph;

		LayoutElement maLayout = GetComponent<LayoutElement>();

		GraphHolder.gameObject.SetActive(false);
		GameObject graph = null;

		if (m_bShowGraph)
		{
			graph = OwnersBuildingModal.GetGraphResource(m_sName);
			if (graph != null)
			{
				graph.transform.SetParent(GraphHolder, false);
			}
		}

		StartCoroutine(UpdateUI(maLayout, graph));
	}

	/// <summary>
	/// The layout element is disabled while the height switches between 240 and 40, then re-enabled
	/// after end of frame. Zero offsets stretch the graph to fill the holder.
	/// </summary>
	IEnumerator UpdateUI(LayoutElement layoutElement, GameObject graph)
	{
		layoutElement.enabled = false;

		layoutElement.preferredHeight = m_bShowGraph ? 240 : 40;
		yield return new WaitForEndOfFrame();

		layoutElement.enabled = true;
		GraphHolder.gameObject.SetActive(m_bShowGraph);

		if (graph != null)
		{
			graph.gameObject.SetActive(true);

			RectTransform rect = graph.GetComponent<RectTransform>();

			rect.offsetMin = new Vector2(0f, 0f);
			rect.offsetMax = new Vector2(0f, 0f);
		}
	}
}
