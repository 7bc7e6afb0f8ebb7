/*
 * Singleton that offers at most one mini task at a time and runs its timer. A daily coroutine
 * rolls whether a task starts. When one does, DrawTask builds inert candidates for animals, birds,
 * deliveries and training, picks one at random, and rebuilds it with tmpTask false so that its
 * Init runs and registers it. A second coroutine ticks every task once per real-time second and
 * removes tasks that have run out or are done.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Tasks
{
    public class TaskManager : MonoBehaviour
    {
        /// <summary>
        /// Counts task-free days since the last task; DrawTask compares it with minDay.
        /// </summary>
        int currentDay = 0;
        int minDay = 45;
        int maxDay = 120;

        public static TaskManager Instance { get; private set; }

        public List<MiniTask> CurrentTasks { get; private set; }

        void Awake()
        {
            Instance = this;
            CurrentTasks = new List<MiniTask>();
        }

        void Start()
        {
            currentDay = 0;

            StartCoroutine(TaskManagerDailyLoop());
            StartCoroutine(TaskManagerLoop());
        }

        IEnumerator TaskManagerDailyLoop()
        {
            while (true)
            {
                // Scaled game time, so the day length follows Time.timeScale; days with a task
                // running do not count.
                yield return new WaitForSeconds(TimeManager.WaitTimeDay);

                DrawTask();

                if (CurrentTasks.Count == 0)
                    currentDay++;
            }
        }

        IEnumerator TaskManagerLoop()
        {
            while (true)
            {
                // Each tick lowers every timer by one; with SetTaskTime(180), a task fails on the
                // 181st tick, when taskTime first goes below zero.
                foreach (MiniTask task in CurrentTasks)
                {
                    task.UpdateTime(1);
                }

                // Walks backwards because Remove calls RemoveTask, which deletes the entry from
                // CurrentTasks. A timed-out task is removed as failed and a done one as succeeded.
                for (int i = CurrentTasks.Count - 1; i >= 0; i--)
                {
                    if (CurrentTasks[i].taskTime < 0 || CurrentTasks[i].IsDone)
                        CurrentTasks[i].Remove(CurrentTasks[i].taskTime < 0 ? true : false);
                }

                // Real-time wait, so timers run at the same pace whatever Time.timeScale is.
                yield return new WaitForSecondsRealtime(1);
            }
        }

        void DrawTask()
        {
            // A number is rolled from minDay to maxDay minus 1, and a task starts only if it
            // equals the old minDay and no task is running. Each miss raises minDay by one, so
            // with 45 and 120 the chance goes from 1 in 75 to 1 in 74 and so on. It becomes
            // certain once minDay reaches maxDay; currentDay rises alongside on task-free days and
            // stays ahead.
            if (currentDay >= minDay)
            {
                int currentValue = 0;
                int oldValue = minDay;
                if (minDay < maxDay)
                {
                    currentValue = UnityEngine.Random.Range(minDay, maxDay);
                    minDay = minDay + 1;
                }
                else
                    currentValue = minDay;

                if (currentValue == oldValue && CurrentTasks.Count <= 0)
                {
                    List<MiniTask> miniTasks = new List<MiniTask>();

                    //AnimalRunAwayTask
                    if (SeasonsManager.Instance.CurrentSeason != Season.Winter && SeasonsManager.Instance.Snow < 0.01f)
                    {
                        // Only buildings holding more than one animal can lose one.
                        List<AnimalsBuilding> Buildings = LogisticManager.Instance.Buildings.Where(item => item is AnimalsBuilding).Cast<AnimalsBuilding>().Where(item => item.AssignedAnimals.Count > 1).ToList();

                        foreach (AnimalsBuilding building in Buildings)
                        {
                            AnimalRunAwayTask animalRunAwayTask = new AnimalRunAwayTask(building);
                            miniTasks.Add(animalRunAwayTask);
                        }
                    }

                    //Birds
                    if(SeasonsManager.Instance.CurrentSeason != Season.Winter)
                    {
                        List<Field> Fields = LogisticManager.Instance.Fields.Where(item => item.IsGlassHouse == false).ToList();
                        List<ScarecrowBuilding> Scarecrows = LogisticManager.Instance.GetAllBuildings<ScarecrowBuilding>();

                        foreach (Field field in Fields)
                        {
                            // Fields within any scarecrow's range, measured on the XZ plane, and
                            // fields with a job running are skipped.
                            if (Scarecrows.Any(item => Extensions.XZDistance(item.transform.position, field.transform.position) < item.RangeRadius))
                                continue;

                            if (field.JobWorking)
                                continue;

                            BirdsOnFieldTask birdsOnFieldTask = new BirdsOnFieldTask(field);
                            miniTasks.Add(birdsOnFieldTask);
                        }
                    }

                    //Helpers
                    int i = 0;
                    List<Staff> StaffList = LogisticManager.Instance.Staff.Where(item => item.ExternalStaff == false).ToList();

                    foreach (Staff staff in StaffList)
                    {
                        // i counts from 1, so the 1st, 3rd, 5th and so on staff member become
                        // delivery candidates.
                        i++;
                        if (i % 2 == 0)
                            continue;

                        DeliverStaffTask deliverStaffTask = new DeliverStaffTask(staff);
                        miniTasks.Add(deliverStaffTask);
                    }

                    //Trains
                    List<Staff> NoOfficeStaff = LogisticManager.Instance.Staff.Where(item => item.IsSeason == false && item.ExternalStaff == false).ToList();
            
                    foreach(Staff staff in NoOfficeStaff)
                    {
                        // Only staff with an ability below 1 are offered for training, which
                        // TrainStaffTask.Init relies on to find one.
                        bool isTrainingable = staff.Abilities.Where(item => item.Value < 1f).Any();

                        if (!isTrainingable)
                            continue;
                    
                        TrainStaffTask trainStaffTask = new TrainStaffTask(staff);
                        miniTasks.Add(trainStaffTask);
                    }

                    //FILTER
                    for(int i2 = miniTasks.Count() - 1; i2 >= 0; i2--)
                    {
                        // Drops candidates whose type matches a running task; the bounds check
                        // skips entries already removed in this pass.
                        foreach (MiniTask task in CurrentTasks)
                        {
                            if (i2 >= miniTasks.Count() || miniTasks.Count() == 0)
                                continue;

                            if (miniTasks[i2].GetType() == task.GetType())
                                miniTasks.RemoveAt(i2);
                        }
                    }

                    if (miniTasks == null || miniTasks.Count == 0)
                        return;

                    int rand = UnityEngine.Random.Range(0, miniTasks.Count);

                    MiniTask tmpTask = miniTasks[rand];
                    MiniTask newTask = new MiniTask();

                    if (tmpTask is AnimalRunAwayTask)
                    {
                        AnimalRunAwayTask task = tmpTask as AnimalRunAwayTask;
                        // Candidates were built as temporary tasks whose constructors skip Init.
                        // Rebuilding the chosen one with false runs Init, which also registers it
                        // through MiniTask.Init.
                        newTask = new AnimalRunAwayTask(task.AnimalsBuilding, false);
                    }

                    else if (tmpTask is BirdsOnFieldTask)
                    {
                        BirdsOnFieldTask task = tmpTask as BirdsOnFieldTask;
                        newTask = new BirdsOnFieldTask(task.field, false);
                    }
                    else if (tmpTask is DeliverStaffTask)
                    {
                        DeliverStaffTask task = tmpTask as DeliverStaffTask;
                        newTask = new DeliverStaffTask(task.Staff, false);
                    }
                    else if(tmpTask is TrainStaffTask)
                    {
                        TrainStaffTask task = tmpTask as TrainStaffTask;
                        newTask = new TrainStaffTask(task.Staff, false);
                    }

                    if (newTask == null)
                        return;

                    // Rolling resumes after 5 task-free days, with Range(5, 120) giving a 1 in 115
                    // chance at first.
                    currentDay = 0;
                    minDay = 5;

                    // Init has already registered the task, so this call finds a task of the same
                    // type listed and returns without adding it again.
                    AddTask(newTask);
                }
            }

        }

        void OnDestroy()
        {
            Instance = null;
        }

        public void AddTask(MiniTask newTask)
        {
            // Only one task per concrete type may be listed; a second one is ignored.
            if (CurrentTasks.Where(item => item.GetType() == newTask.GetType()).Any())
                return;

            CurrentTasks.Add(newTask);
        }

        public void RemoveTask(MiniTask task)
        {
            CurrentTasks.Remove(task);
        }
    }
}
