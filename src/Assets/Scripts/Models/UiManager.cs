/*
 * Singleton behind UI actions: Field and Building start an area or model selection on TerrainGrid
 * and create the chosen object under UserObjectsRoot when it completes, Show and Hide toggle a
 * canvas, and a list of registered input fields tells whether any of them has focus.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Selectors;
using UnityEngine;

// ReSharper disable once CheckNamespace



namespace Assets.Scripts.Models
{
    using UnityEngine.UI;
    
    public class UiManager : UnitySingleton<UiManager>
    {
    	/// <summary>
    	/// A list, so a field registered twice stays in it until it is unregistered twice.
    	/// </summary>
    	private List<InputField> inputs = new List<InputField>();
    	
        public void Field()
        {
            var tg = TerrainGrid.Instance;
            var min = new Vector2(ActionsMenu.MinFieldSize,ActionsMenu.MinFieldSize);
            var max = new Vector2(ActionsMenu.MaxFieldSize,ActionsMenu.MaxFieldSize);
            // Selection callback: the Field is created at the origin and sized from the chosen
            // bounds, then the selector is finalized and cleared.
            Action<Bounds, AreaSelector> change = (bounds, sel)  =>
			{
				var go = new GameObject("Field");
				var field = go.AddComponent<Field>();
				go.transform.parent = GameManager.UserObjectsRoot.transform;
				go.transform.position = Vector3.zero;
				field.Init(bounds);
				sel.Finalize();
				sel.ClearSelector();
			};
            
            tg.SelectArea(min, max, change);
        }

        public void Building(GameObject resource, Action onSuccess = null, Action onFailed = null)
        {
            var res = resource.GetComponent<Building>();
            var br = res.GetComponent<IrrigationBuilding>();
            
			if (!GameManager.Wallet.HaveBalance(res.GetPrice)) {
				return;
			}

			TerrainGrid.Instance.SelectModel(res, (pos, angle, info) =>
            {
                // The balance is checked again at placement because it can change while the
                // selector is open; nothing is built or charged if it is short.
                if (!GameManager.Wallet.HaveBalance(res.GetPrice))
                {
                    return;
                }

                var go = Instantiate(res.gameObject);

				var infoObj = go.GetComponent<IModelSelectable>();

				if (infoObj != null) {
					infoObj.SetInfo(info);
				}

                GameManager.Wallet.Pay("BUILDING." + res.Name, res.GetPrice);
                go.transform.parent = GameManager.UserObjectsRoot.transform;
                // Resetting to the origin before rotating around the origin turns the object in
                // place by angle about Y; only then is it moved to pos.
                go.transform.position = Vector3.zero;
                go.transform.RotateAround(Vector3.zero, Vector3.up, angle);
                go.transform.position = pos;

                if (onSuccess != null)
                {
                    
                    onSuccess();
                }
            }, () =>
            {
                if (onFailed != null)
                {
                    onFailed();
                }
                
            });
        }

        public void Show()
        {
            // Only the first Canvas found is toggled.
            var canvas = FindObjectOfType<Canvas>();

            canvas.enabled = true;
        }  
        
        public void Hide()
        {
            var canvas = FindObjectOfType<Canvas>();

            canvas.enabled = false;
        }



        public void ShowLoading()
        {
            
        }

        public void HideLoading()
        {
                        
        }


		public void RegisterInput(InputField input) {
			inputs.Add (input);
		}

		public void RegisterInput(GameObject go) {
			foreach (var input in go.GetComponentsInChildren<InputField> ()) {
				RegisterInput (input);
			}
		}

		public void UnregisterInput(InputField input) {
			inputs.Remove (input);
		}

		public void UnregisterInput(GameObject go) {
			foreach (var input in go.GetComponentsInChildren<InputField> ()) {
				UnregisterInput (input);
			}
		}

		/// <summary>
		/// False when nothing is registered.
		/// </summary>
		public bool IsAnyInputFocused {
			get {
				foreach (var input in inputs) {
					if (input.isFocused) {
						return true;
					}
				}

				return false;
			}
		}
    }
}
