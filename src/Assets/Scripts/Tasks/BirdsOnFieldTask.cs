/*
 * Mini task that covers a field with birds. Init spawns the flock, hands it to the field together
 * with this task, sets a 180 tick timer and registers the task. A failed Remove has the birds
 * destroy the field.
 */
using I2.Loc;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Tasks
{
    public class BirdsOnFieldTask : MiniTask
    {
        public BirdsOnFieldTask(Field field, bool tmpTask = true)
        {
            this.field = field;

            if (!tmpTask)
                Init();
        }

        public Field field { get; private set; }

        public override Sprite Sprite
        {
            get
            {
                return Resources.Load("magpie", typeof(Sprite)) as Sprite;
            }
        }

        public override float GetProgress
        {
            get
            {
                // Birds counted by the field for this task, measured against the number spawned.
                return this.field.birdsOnFieldCurrentTask / birdsNumber;
            }
        }

        int birdsNumber;

        int minNumberOfBird = 2;
        int maxNumberOFBirds = 5;
        int fieldArea = 100;

        void Init()
        {
            fieldArea = (int)field.FieldSizeInSqM;
            // The bird count scales with each full 100 square metres and is then raised to a
            // random floor of 10 to 19. For example, 350 square metres gives 3, a roll from 6 to
            // 14, and then at least 10.
            birdsNumber = UnityEngine.Random.Range(fieldArea / 100 * minNumberOfBird, fieldArea / 100 * maxNumberOFBirds);

            birdsNumber = Mathf.Max(UnityEngine.Random.Range(10,20), birdsNumber);

            List<ExternalBird> Birds = new List<ExternalBird>();

            for(int i = 0; i < birdsNumber; i++)
            {
                ExternalBird bird = FieldBird.Spawn(field, true);
                Birds.Add(bird);
            }

            field.SetBirdsOnFieldTask(Birds, this);

            SetTaskTime(180);
            ShortText = LocalizationManager.GetTermTranslation("MINITASK.BirdsOnFieldTask");
            base.Init();
        }

        public override void Remove(bool IsFailed)
        {
            if(IsFailed)
                field.BirdsDestroyField(true);

            base.Remove(IsFailed);
        }
    }
}
