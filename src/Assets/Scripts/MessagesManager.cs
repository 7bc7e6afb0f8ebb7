/*
 * Queues on-screen notices and shows one at a time in a single panel, picking the first priority
 * message before the oldest ordinary one. The Add methods append a Message and, when it is a
 * priority one or nothing is showing, call ShowNext. ShowNext localizes the text, shows only the
 * buttons whose flags the message sets, and may start a ten-second auto-close coroutine. The shown
 * message stays in _pendingMessages until the next ShowNext removes it, so the duplicate-key
 * checks also see it. The button handlers do their action and then advance with ShowNext(false).
 */
using Assets.Scripts.Contracts;
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MessagesManager : MonoBehaviour
{

	/// <summary>
	/// Set in Awake, so it is null until that has run.
	/// </summary>
	public static MessagesManager Instance
	{
		get
		{
			return _instance;
		}
	}

	
	private static MessagesManager _instance;
	/// <summary>
	/// Holds the waiting messages plus the one on screen. Order matters because ShowNext takes the
	/// first match.
	/// </summary>
	private List<Message> _pendingMessages = new List<Message>();
	private Message _displayedMessage;
	public Button ButtonOk;
	public Button ButtonShowOnMap;
	public Button ButtonTake;
	public Button ButtonReject;
	public Button ButtonBuild;
	public Text Text;

	public void Show()
	{
		// Reopens the panel only when a message is showing, and never while land-buying mode is
		// on.
		if (this._displayedMessage != null && !MenuWindow.Instance.BuyNewLandMode)
		{
			base.gameObject.SetActive(true);
		}
	}

	public void AddContractMessage(MessageButton buttons, bool priority, int contractId, string messageKey)
	{
		Message message = new Message
		{
			Buttons = buttons,
			Priority = priority,
			ContractId = contractId,
			MessageKey = messageKey,
			AutoClose = true
		};
		_pendingMessages.Add(message);
		if (priority || this._displayedMessage == null)
		{
			this.ShowNext(true);
		}

		UnitySingleton<AudioManager>.Instance.Play("NewContract", 1f);
	}

	public void AddMessage(bool priority, string messageKey, bool autoClose = true, GameObject obj = null, bool unique = false)
	{
		// When unique is true, the check is skipped entirely. Otherwise the message is dropped if
		// a pending message has the same key. It is also dropped if the shown one has that key,
		// but only while the pending list holds anything.
		if (!unique && _pendingMessages != null && this._pendingMessages.Any((Message item) =>item != null&& item.MessageKey== messageKey ||_displayedMessage!=null&& _displayedMessage.MessageKey == messageKey))
		{
			return;
		}
		Message message = new Message
		{
			Buttons = MessageButton.OK,
			Priority = priority,
			ContractId = 0,
			MessageKey = messageKey,
			AutoClose =autoClose,
			Object = obj

		};
		_pendingMessages.Add(message);
		if (priority || this._displayedMessage == null)
		{
			this.ShowNext(true);
		}
		UnitySingleton<AudioManager>.Instance.Play("NewMessage", 1f);
	}
    public void AddMessage(bool priority, string messageKey, MessageButton button,System.Action okAction, bool unique = false)
    {
        if (!unique && _pendingMessages.Any((Message item) => item != null && item.MessageKey == messageKey || _displayedMessage != null && _displayedMessage.MessageKey == messageKey) )
        {
            return;
        }
        Message message = new Message
        {
            Buttons = button,
            Priority = priority,
            ContractId = 0,
            MessageKey = messageKey,
            AutoClose = false,
            OnOk = okAction
        };
        _pendingMessages.Add(message);
        if (priority || this._displayedMessage == null)
        {
            this.ShowNext(true);
        }
        UnitySingleton<AudioManager>.Instance.Play("NewMessage", 1f);
    }	

    /// <summary>
    /// Always priority, so it is shown at once and the current message moves to the back of the
    /// queue.
    /// </summary>
    public void AddMessageWithBuildOption(string messageKey, Building b)
    {
       

        if (_pendingMessages.Any((Message item) => item != null && item.MessageKey == messageKey || _displayedMessage!=null && _displayedMessage.MessageKey==messageKey))
        {
            return;
        }
        Message message = new Message
        {
            Buttons = MessageButton.OK | MessageButton.Build,
            Priority = true,
            ContractId = 0,
            MessageKey = messageKey,
            AutoClose = true,
           Building = b

        };
        _pendingMessages.Add(message);
        
        this.ShowNext(true);      
        UnitySingleton<AudioManager>.Instance.Play("NewMessage", 1f);
    }
    /// <summary>
    /// Drops the request when a pending message already points at the same building; the key is not
    /// compared.
    /// </summary>
    public void AddMessageWithBuildOptionOld(string messageKey, Building b)
	{
		if (_pendingMessages.Count > 0)
		{
			for (int i = 0; i < _pendingMessages.Count; i++)
			{
				if (_pendingMessages[i].Building == b)
				{
					return;
				}
			}
			Message message = new Message
			{
				Buttons = MessageButton.OK | MessageButton.Build,
				Priority = true,
				ContractId = 0,
				MessageKey = messageKey,
				AutoClose = true,
				Building = b
			};
			this._pendingMessages.Add(message);
			this.ShowNext(true);
			UnitySingleton<AudioManager>.Instance.Play("NewMessage", 1f);
		}
		else
		{
			Message message = new Message
			{
				Buttons = MessageButton.OK | MessageButton.Build,
				Priority = true,
				ContractId = 0,
				MessageKey = messageKey,
				AutoClose = true,
				Building = b
			};
			this._pendingMessages.Add(message);
			this.ShowNext(true);
			UnitySingleton<AudioManager>.Instance.Play("NewMessage", 1f);
		}
	}

	/// <summary>
	/// Example: pending is [A, B] with A shown, and priority C is added, giving [A, B, C].
	/// ShowNext(true) removes A, picks C and re-adds A, leaving [B, C, A] with C shown. A later
	/// ShowNext(false) removes C and shows B. With keep set and nothing shown, a null is added,
	/// which the next call's Remove(null) clears.
	/// </summary>
	public void ShowNext(bool keep)
	{
		// Stopping by name works because the coroutine is also started by name. Without this, an
		// old timer could close the next message early.
		base.StopCoroutine("AutoCloseCoroutine");
		if (this._displayedMessage != null)
		{
			this._pendingMessages.Remove(this._displayedMessage);
		}
		this._pendingMessages.Remove(null);
		Message message = this._pendingMessages.FirstOrDefault((Message item) => item.Priority);
        if (message == null)
        {
            message = this._pendingMessages.FirstOrDefault<Message>();
        }
        if (keep)
		{
			this._pendingMessages.Add(this._displayedMessage);
		}
		this._displayedMessage = message;
		if (this._displayedMessage == null)
		{
			base.gameObject.SetActive(false);
			return;
		}
		// A message without a key is discarded and the panel hidden, even if others are still
		// waiting.
		if (_displayedMessage.MessageKey == null)
		{
			_pendingMessages.Remove(_displayedMessage);
			base.gameObject.SetActive(false);
			return;
		}
		// Falls back to showing the raw key when no translation exists.
		string termTranslation = LocalizationManager.GetTermTranslation(this._displayedMessage.MessageKey);
        string val = null;
        if (termTranslation == null)
        {
            val = this._displayedMessage.MessageKey;
        }
        else
        {
            val = termTranslation;
        }
        
        this.Text.text = GameManager.GetTextWithBolds(val);
        // Show on map appears only when the message carries a target object; each other button
        // needs its flag bit set in Buttons.
        ButtonShowOnMap.gameObject.SetActive(_displayedMessage.Object != null);
        this.ButtonOk.gameObject.SetActive((this._displayedMessage.Buttons & MessageButton.OK) == MessageButton.OK);
		this.ButtonTake.gameObject.SetActive((this._displayedMessage.Buttons & MessageButton.Take) == MessageButton.Take);
		this.ButtonReject.gameObject.SetActive((this._displayedMessage.Buttons & MessageButton.Reject) == MessageButton.Reject);
		this.ButtonBuild.gameObject.SetActive((this._displayedMessage.Buttons & MessageButton.Build) == MessageButton.Build);
		if (!MenuWindow.Instance.BuyNewLandMode)
		{
			base.gameObject.SetActive(true);
		}
		// StartCoroutine fails on an inactive object, so the timer starts only when the panel
		// actually became visible.
		if (_displayedMessage.AutoClose && isActiveAndEnabled && gameObject.activeInHierarchy && gameObject.activeSelf)
		{
			base.StartCoroutine("AutoCloseCoroutine");
		}
	}

	/// <summary>
	/// Opens the UI for the linked building, closes any open modals and advances without requeuing
	/// the message.
	/// </summary>
	public void Build()
	{
		if (this._displayedMessage != null && this._displayedMessage.Building != null)
		{
			UnitySingleton<Assets.Scripts.Models.UiManager>.Instance.Building(this._displayedMessage.Building.gameObject,null,null);
		}
		GameManager.UIModelView.CloseAllModals();
		this.ShowNext(false);
	}

	private void Awake()
	{
		MessagesManager._instance = this;
		base.gameObject.SetActive(false);
	}

	public void Ok()
	{
		if(_displayedMessage!=null && _displayedMessage.OnOk != null)
        {
            _displayedMessage.OnOk();
        }
        this.ShowNext(false);
	}

	public void Take()
	{
		// Accepting or rejecting is handed to ContractsManager, then the queue advances.
		ContractsManager.Instance.TakeAvailableContract();
		this.ShowNext(false);
	}

	public void Reject()
	{
		ContractsManager.Instance.RejectAvailableContract();
		this.ShowNext(false);
	}

	/// <summary>
	/// Moves the camera to the linked object and opens its animal-building or field modal if it has
	/// one. A missing message, object or camera controller ends the method before the queue
	/// advances.
	/// </summary>
	public void ShowOnMap()
	{
		if (this._displayedMessage == null)
		{
			return;
		}
		if (this._displayedMessage.Object == null)
		{
			return;
		}
		if (GameManager.CameraController == null)
		{
			return;
		}
		GameManager.CameraController.MoveCamera(this._displayedMessage.Object.transform, false);
		AnimalsBuilding component = this._displayedMessage.Object.gameObject.GetComponent<AnimalsBuilding>();
		if (component != null)
		{
			component.ShowModal();
		}
		Assets.Scripts.Field component2 = this._displayedMessage.Object.gameObject.GetComponent<Assets.Scripts.Field>();
		if (component2 != null)
		{
			component2.ShowModal();
		}

        ShowNext(false);
	}

	private IEnumerator AutoCloseCoroutine()
	{
		// Uses real time, so changing the time scale does not stretch the ten-second countdown.
		yield return new WaitForSecondsRealtime(10f);
		if (this._displayedMessage != null)
		{
			this.ShowNext(false);
		}
		yield break;
	}
}
/// <summary>
/// One queued notice: Buttons is a flag set, Object is the target for Show on map, Building feeds
/// the Build button and OnOk runs when OK is pressed.
/// </summary>
[System.Serializable]
public class Message
{
	public string MessageKey;
	public bool Priority;
	public bool AutoClose;
	public MessageButton Buttons;
	public GameObject Object;
	public int ContractId;
	public Building Building;
    public System.Action OnOk;
}
