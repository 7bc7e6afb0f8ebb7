/*
 * Runs a glasshouse that owns a single field. After construction it either relinks the saved field
 * by id or creates a new field sized to FieldCollider's footprint. The autowatering upgrade keeps
 * raising the field's humidity every frame. Once built, modal requests go to the field, and
 * destroy requests go to the field whenever one exists. Save data adds only the field's id to the
 * base building model.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

namespace Assets.Scripts
{
    public class GlasshouseBuilding : Building, ISavable
    {
        public static int AutoWateringUpgradePrice = 10000;

        public Field _field;
        public Button AutowateringUpgradeButton;
        public Collider FieldCollider;

        private GlasshouseBuildingSerializableModel _castModel;

        public SerializableModel GetModel()
        {
            // Without a field, the saved field id keeps its default value.
            if (_field != null)

                return new GlasshouseBuildingSerializableModel(base.GetModel() as BuildingSerializableModel)
                {
                    Field = _field.Id
                };
            return new GlasshouseBuildingSerializableModel(base.GetModel() as BuildingSerializableModel);

        }

        public override void LoadModel(SerializableModel model)
        {
            // The model is kept so that BuildCompleted can find the saved field.
            _castModel = model as GlasshouseBuildingSerializableModel;
            base.LoadModel(_castModel);
        }

        private IEnumerator RestoreModel()
        {
            if (_castModel == null)
            {
                yield break;
            }
        }

        public void ModelLoaded()
        {

        }

        public void Update()
        {
            if (HasUpgrade("autowatering"))
            {
                // Humidity rises by the elapsed in-game days, capped at 1, so half a day adds 0.5.
                // This needs _field to be set.
                _field.Humidity = Mathf.Clamp01(_field.Humidity + TimeManager.DeltaTimeInDays);
            }
            base.Update();
        }

        protected override void BuildCompleted()
        {
            base.BuildCompleted();

            // Guid.Empty means no field was saved, so a new one is created.
            if (_castModel != null && _castModel.Field != System.Guid.Empty)
            {
                _field = LogisticManager.Instance.Fields.FirstOrDefault(item => item.Id == _castModel.Field);
                if (_field == null)
                {
                    // If the saved field no longer exists, the glasshouse removes itself; with
                    // _field null, this reaches base.Destroy.
                    Destroy(false);
                    return;
                }

                _field.GlassHouse = this;
                // The field material's keywords are switched to the glasshouse state.
                _field.fieldMaterial.EnableKeyword("GLASSHOUSE_ON");
                _field.fieldMaterial.DisableKeyword("GLASSHOUSE_OFF");
                _field.SetMesh();
            }
            else
            {
                var fieldGo = new GameObject("Field");
                _field = fieldGo.AddComponent<Field>();
                fieldGo.transform.parent = transform;
                fieldGo.transform.position = Vector3.zero;
                // The field covers the collider's x and z footprint with a height of 1.
                _field.Init(new Bounds(FieldCollider.bounds.center, new Vector3(FieldCollider.bounds.size.x, 1, FieldCollider.bounds.size.z)));
                _field.GlassHouse = this;
            }
        }

        public override void ShowModal()
        {
            if (ModalActive)
                return;

            if (IsBeingBuilt)
            {
                // While under construction, the construction modal is shown instead of the
                // field's.
                BuildingConstructionModal.Instantiate(this);
                return;
            }

            _field.ShowModal();
        }

        public override void Destroy()
        {
            // This overload only tears down the field. base.Destroy is reached through
            // Destroy(bool), and only when there is no field.
            if (_field != null)
            {
                _field.DestroyField();
            }
        }

        public void Destroy(bool force = false)
        {
            if (_field == null)
            { 
                base.Destroy();
            }
            else
            { 
                _field.DestroyField();
            }
        }

        public void AddUpgrade(string name)
        {
            float price = 0;
            switch (name)
            {
                case "autowatering":
                    // Autowatering takes its price from the static setting and clears the field's
                    // "dry" tooltip. Any other name costs 0.
                    price = AutoWateringUpgradePrice;
                    _field.TooltipAbove.Remove("dry");
                    break;
            }
            AddUpgrade(name, price);
        }
    }
}
