/*
 * Assigns the shop's employees to module workstations whose discipline is currently granted by an
 * item in a slot. Start counts, per discipline, the items in unfinished slots, collects unlocked
 * employees that have a worker as free, and registers one workstation per discipline. Slot,
 * employee and module change callbacks and the install-module server event keep those collections
 * current and rerun assignment. A Job pairs an employee with a module and drives that worker's AI;
 * jobs are stored by employee index, and an employee leaves the free list while working. Each
 * frame, Update rotates jobs older than 20 seconds to another qualified free employee or moves the
 * employee to another idle module, then staffs any idle active modules.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;


namespace Bellanor
{
    /// <summary>
    /// Pairs one employee with one module and starts and stops the matching WorkerAI; StartJob must
    /// run before Stop, because only StartJob looks up the AI.
    /// </summary>
    internal class Job
    {
        public Employee employee;
        public GameModule gameModule;
        /// <summary>
        /// Time.time when the job started or was last checked by WorkerManager.Update; it is
        /// compared against the job change delay.
        /// </summary>
        public float startTime;

        private ViewShop _world;
        private WorkerAI _workerAI;

        public Job(Employee emp, GameModule module, ViewShop world)
        {
            gameModule = module;
            employee = emp;
            _world = world;
        }

        public void StartJob()
        {
            // The worker AI is found in the scene by the worker's uid each time the job starts.
            _workerAI = _world.FindWorkerAi(employee.Worker.Uid);
            Debug.Assert(_workerAI != null);
            _workerAI.StartWork(gameModule);
            startTime = Time.time;
        }

        public void Stop()
        {
            _workerAI.StopWork();
        }
    }

    public class WorkerManager : MonoBehaviour
    {
        private const float WORKER_JOB_CHANGE_DELAY = 20f; //20 seconds

        public ViewShop isoWorld;
        
        /// <summary>
        /// Per discipline, the number of slot items currently granting it; a workstation of that
        /// discipline is staffed only while its count is above zero. Example: two unfinished slots
        /// whose items both list a discipline give a count of 2, and finishing one leaves 1, so
        /// work continues.
        /// </summary>
        private Dictionary<string, int> _usedDisciplines = new Dictionary<string, int>();
        private Dictionary<string, Worker> _currentEmployees = new Dictionary<string, Worker>();
        /// <summary>
        /// Employees without a job; StartJob removes them from this list and StopJob adds them
        /// back.
        /// </summary>
        private List<Employee> _freeEmployees = new List<Employee>();
        
        /// <summary>
        /// Keyed by discipline, so only one workstation per discipline is kept, and a later module
        /// with the same discipline replaces the earlier one.
        /// </summary>
        private Dictionary<string, GameModule> _workingModules = new Dictionary<string, GameModule>();
        /// <summary>
        /// Indexed by Employee.Index, so each employee holds at most one job, and a null entry
        /// means that employee has none; indexes must fall within the 16 entries.
        /// </summary>
        private Job[] _jobs = new Job[16];

        
        private User _currentUser;

        void Awake()
        {
            // The user is captured here, so Start and OnDestroy subscribe and unsubscribe on the
            // same user.
            _currentUser = Game.instance.currentShopUser;
        }

        void Start()
        {
            _currentUser.Slots.onChildChange += OnSlotsChange;
            _currentUser.Employees.onChildChange += OnEmployeeChange;
            _currentUser.Modules.onChildChange += OnModulesChange;

            // Counts are rebuilt from the current state; only unfinished slots whose item is found
            // in the inventory are counted.
            foreach (Slot slot in _currentUser.Slots)
            {
                if (slot.Done) continue;

                InventoryItem item = _currentUser.FindInventoryItemByUid(slot.Uid);
                if (item == null) continue;
                foreach (var discipBonus in item.itemData.disciplines)
                {
                    if (!_usedDisciplines.ContainsKey(discipBonus.Key))
                    {
                        _usedDisciplines[discipBonus.Key] = 0;
                    }
                    _usedDisciplines[discipBonus.Key]++;
                }
            }

            foreach (Employee employee in _currentUser.Employees)
            {
                // Locked employees and those without a worker never enter the free list, so they
                // never get jobs.
                if (employee.Locked || employee.Worker == null) continue;
                _currentEmployees[employee.Uid] = employee.Worker;
                _freeEmployees.Add(employee);
            }

            // UpdateWorkingModules ends with AssignWork, so the first jobs start here, once the
            // counts and the free list are ready.
            UpdateWorkingModules();

            Game.instance.serverEventDispatcher.AddListener<InstallModuleEvent>(OnModuleInstalled);
        }

        void OnModuleInstalled(object sender, NetworkEventDispatcher.EventArgs e)
        {
            InstallModuleEvent installmoduleEvent = e.evt as InstallModuleEvent;
            Module module = Game.instance.user.FindModuleById(installmoduleEvent.module["id"] as string);
            GameModule gameModule = isoWorld.FindGameModule(module.Id);
            // AssignWork is not called here, so the new workstation is staffed by the next
            // CheckForJobs in Update.
            if (gameModule != null)
            {
                AddWorkstation(isoWorld.FindGameModule(module.Id));
            }
  
        }

        void OnModulesChange(object sender, CallbackArg e)
        {
            UpdateWorkingModules();
        }

        public void UpdateWorkingModules()
        {
            // Every job on a known workstation is stopped and its move handler removed before
            // re-registering, so no module keeps two subscriptions.
            foreach(GameModule module in _workingModules.Values)
            {
                StopWorkOnModule(module);
                module.OnStopMoveModule -= OnStopMoveModule;
            }
            _workingModules.Clear();


            foreach (Module module in _currentUser.Modules)
            {
                // Modules without data or a discipline, or in limbo, do not become workstations.
                if (module.Data == null || module.Discipline == null || module.inLimbo) continue;
                GameModule gameModule = isoWorld.FindGameModule(module.Id);
                if (gameModule != null)
                {
                    AddWorkstation(isoWorld.FindGameModule(module.Id));
                }
            }

            AssignWork();
        }

        public void AddWorkstation(GameModule newModule)
        {
            // A module without a discipline is ignored, because workstations are keyed by
            // discipline.
            if (string.IsNullOrEmpty(newModule.module.Discipline)) return;
            _workingModules[newModule.module.Discipline] = newModule;
            newModule.OnStopMoveModule += OnStopMoveModule;
        }

        private void StopWorkOnModule(GameModule module)
        {
            // Searches the job array linearly, so only the first job on this module is stopped.
            Job job = _jobs.FirstOrDefault(j => j != null && j.gameModule == module);

            if (job != null)
            {
                StopJob(job);
            }
        }

        /// <summary>
        /// After a module is moved, its worker is released and work is reassigned, possibly to the
        /// same module.
        /// </summary>
        private void OnStopMoveModule(GameModule module)
        {
            StopWorkOnModule(module);
            AssignWork();
        }

        void OnEmployeeChange(object sender, CallbackArg e)
        {
            ChildCallbackArg childCallbackArg = e as ChildCallbackArg;
            foreach (var callbackArg in childCallbackArg.callbackArgs)
            {
                FieldArg fieldArg = callbackArg as FieldArg;
                Employee child = callbackArg.obj as Employee;
                if (child != null && fieldArg != null)
                {
                    // Only changes to the employee's Uid field are handled; other field changes
                    // are skipped.
                    if (callbackArg.id != child.Uid.id)
                        continue;

                    // Employee has been deleted
                    if (child.Uid.value == null)
                    {
                        // After deletion the Uid value is null, so the old value from the change
                        // record identifies the worker.
                        string uid = fieldArg.valueOld as string;
                        _currentEmployees.Remove(uid);
                        WorkerAI worker = isoWorld.FindWorkerAi(uid);
                        if (worker.workingModule != null)
                        {
                            // Stopping the job returns the employee to the free list before it is
                            // removed from that list below.
                            StopWorkOnModule(worker.workingModule);
                        }
                        // A deleted employee's Uid value is null, which is the condition used to
                        // find it in the free list.
                        Employee freeEmployee = _freeEmployees.Find(employee => employee.Uid.value == null);
                        if (freeEmployee != null)
                            _freeEmployees.Remove(freeEmployee);
                        Debug.Assert(worker != null);
                        worker.GoOutAndDestroy();
                    }
                    else // Employee has been created
                    {
                        // A new employee becomes free and gets a worker in the scene; its job
                        // starts from AssignWork or from Update.
                        _currentEmployees[child.Uid] = child.Worker;
                        _freeEmployees.Add(child);
                        isoWorld.HireWorker(child);
                    }
                }
            }
        }

        void OnSlotsChange(object sender, CallbackArg e)
        {
            ChildCallbackArg childCallbackArg = e as ChildCallbackArg;
            
            foreach (var callbackArg in childCallbackArg.callbackArgs)
            {
                FieldArg fieldArg = callbackArg as FieldArg;
                Slot child = callbackArg.obj as Slot;

                if (child != null && fieldArg != null)
                {
                    // Only changes to the slot's Uid or Done fields affect the discipline counts.
                    if (callbackArg.id != child.Uid.id && callbackArg.id != child.Done.id)
                        continue;

                    string itemId = string.Empty;

                    // Slot Done
                    if (callbackArg.id == child.Done.id)
                    {
                        // only need to handle "true" case for slot done flag.
                        if ((bool)fieldArg.valueNew == false || fieldArg.valueNew == fieldArg.valueOld) continue;

                        // The slot's Uid holds the uid of the inventory item placed in it.
                        itemId = child.Uid;
                        InventoryItem item = _currentUser.FindInventoryItemByUid(itemId);
                        if (item == null)
                            continue;

                        foreach (var discipBonus in item.itemData.disciplines)
                        {
                            // Only disciplines that are already counted are decremented.
                            if (!_usedDisciplines.ContainsKey(discipBonus.Key)) continue;

                            _usedDisciplines[discipBonus.Key]--;
                            Debug.Assert(_usedDisciplines[discipBonus.Key] >= 0);
                        }
                    }
                    else if (callbackArg.id == child.Uid.id) // Slot used
                    {
                        // Only for use and cancel booster.
                        if ((fieldArg.valueNew == null && fieldArg.valueOld == null) || (fieldArg.valueNew != null && fieldArg.valueNew == fieldArg.valueOld)) continue;

                        // When an item is placed, the new value is its uid; when the slot is
                        // cleared, the old value is.
                        itemId = fieldArg.valueNew != null ? fieldArg.valueNew.ToString() : fieldArg.valueOld.ToString();
                        InventoryItem item = _currentUser.FindInventoryItemByUid(itemId);
                        if (item == null) continue;

                        // A newly placed item adds one to each discipline it lists.
                        if (fieldArg.valueNew != null)
                        {
                            foreach (var discipBonus in item.itemData.disciplines)
                            {
                                if (!_usedDisciplines.ContainsKey(discipBonus.Key))
                                {
                                    _usedDisciplines[discipBonus.Key] = 0;
                                }
                                _usedDisciplines[discipBonus.Key]++;
                            }
                        }
                        else if (child.isCanceled)
                        {
                            // A cleared slot lowers the counts only when it was canceled;
                            // completion is handled by the Done branch.
                            foreach (var discipBonus in item.itemData.disciplines)
                            {
                                if (!_usedDisciplines.ContainsKey(discipBonus.Key))
                                {
                                    _usedDisciplines[discipBonus.Key] = 0;
                                    continue;
                                }

                                _usedDisciplines[discipBonus.Key]--;
                            }
                        }
                    }
                }
            }

            // Work is reassigned once, after every change entry has been applied to the counts.
            AssignWork();
        }

        /// <summary>
        /// Starts jobs on idle workstations whose discipline count is positive, then stops each job
        /// whose discipline count is zero. Example: when the last slot granting a discipline
        /// finishes, its count drops from 1 to 0, so that job stops and the employee becomes free.
        /// </summary>
        private void AssignWork()
        {
            foreach (var module in _workingModules.Values)
            {
                if (!module.currentlyUsed && _usedDisciplines.ContainsKey(module.module.Discipline) && _usedDisciplines[module.module.Discipline] > 0)
                {
                    FindEmployeeAndCreateJob(module);
                }
            }

            foreach (var job in _jobs)
            {
                if (job == null) continue;
                if (_usedDisciplines[job.gameModule.module.Discipline] == 0)
                {
                    StopJob(job);
                }
            }
        }

        private void StopJob(Job job)
        {
            job.Stop();
            // Clearing the entry lets this employee index take a new job later.
            _jobs[job.employee.Index] = null;
            _freeEmployees.Add(job.employee);
        }

        private void StartJob(Employee employee, GameModule gameModule)
        {
            // Any job already stored at this employee index is overwritten.
            _jobs[employee.Index] = new Job(employee, gameModule, isoWorld);
            _jobs[employee.Index].StartJob();
            _freeEmployees.Remove(employee);
        }

        /// <summary>
        /// Applies the same filter as the first loop of AssignWork but only starts jobs and never
        /// stops them.
        /// </summary>
        private void CheckForJobs()
        {
            // Update working modules with new employees
            foreach (var usedDiscipline in _usedDisciplines)
            {
                foreach (var module in _workingModules.Values)
                {
                    if (!module.currentlyUsed && module.module.Discipline == usedDiscipline.Key && usedDiscipline.Value > 0)
                    {
                        FindEmployeeAndCreateJob(module);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first free employee whose worker AI exists and whose worker data gives the
        /// module's discipline a positive value. When a job is passed in, that job is stopped
        /// before the new one starts. The loops break right after StartJob removes the employee
        /// from the free list, so enumeration does not continue over the changed list. Returns
        /// false when no free employee qualifies.
        /// </summary>
        private bool FindEmployeeAndCreateJob(GameModule gameModule, Job job = null)
        {
            bool workerFound = false;
            foreach (var emloyee in _freeEmployees)
            {
                var wAi = isoWorld.FindWorkerAi(emloyee.Worker.Uid);
                if (wAi == null)
                {
                    continue;
                }

                foreach (var discipBonus in emloyee.Worker.data.disciplines)
                {
                    if (discipBonus.Key == gameModule.module.Discipline && discipBonus.Value > 0)
                    {
                        if (job != null)
                        {
                            StopJob(job);
                        }

                        StartJob(emloyee, gameModule);
                        workerFound = true;
                    }

                    if (workerFound) break;
                }

                if (workerFound) break;
            }

            return workerFound;
        }

        void Update()
        {
            foreach (var job in _jobs)
            {
                if (job == null) continue;

                // Example: a job started at 100 seconds is handled on the first frame after 120
                // seconds; startTime is reset, so the next check comes 20 seconds later whether or
                // not anything changed.
                if (Time.time - job.startTime > WORKER_JOB_CHANGE_DELAY) 
                {
                    job.startTime = Time.time;
                    // This first tries to hand the module to another qualified free employee,
                    // stopping the current job.
                    bool workerFound = FindEmployeeAndCreateJob(job.gameModule, job);
                    if (!workerFound)
                    {
                        // Otherwise the current employee moves to an idle workstation whose
                        // discipline is active and which the worker supports; StartJob replaces
                        // the entry at the same employee index.
                        foreach (var module in _workingModules.Values)
                        {
                            if (module.currentlyUsed) continue;
                            bool moduleFound = false;
                            if (_usedDisciplines.ContainsKey(module.module.Discipline) && (_usedDisciplines[module.module.Discipline] > 0))
                            {
                                foreach (var discipBonus in job.employee.Worker.data.disciplines)
                                {
                                    if (discipBonus.Key == module.module.Discipline && discipBonus.Value > 0)
                                    {
                                        job.Stop();
                                        StartJob(job.employee, module);
                                        moduleFound = true;
                                    }
                                    if (moduleFound) break;
                                }
                            }
                            if (moduleFound) break;
                        }
                    }
                }
            }

            // After rotation, idle active workstations are staffed from free employees on every
            // frame.
            CheckForJobs();
        }

        void OnDestroy()
        {
            // The user is null if Awake found no current shop user; in that case no handlers are
            // removed.
            if (_currentUser != null)
            {
                _currentUser.Slots.onChildChange -= OnSlotsChange;
                _currentUser.Employees.onChildChange -= OnEmployeeChange;
                _currentUser.Modules.onChildChange -= OnModulesChange;
            }

            Game.instance.serverEventDispatcher.RemoveListener<InstallModuleEvent>(OnModuleInstalled);
        }
    }
}
