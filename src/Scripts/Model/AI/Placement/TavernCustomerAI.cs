/*
 * Runs a tavern customer that idles for a random 15 to 60 seconds, then either leaves (one chance
 * in three) or walks to a free tavern node and restarts the idle timer when it arrives. The timer
 * counts down in OnUpdate, but a new decision is made only while no path is set. If a customer is
 * assigned, OnStart subscribes to its QuestAt changes and OnDestroy removes that handler. The
 * customer leaves as soon as the change shows it is in a quest.
 */
using System;
using UnityEngine;
using Spine.Unity;

namespace Bellanor
{
    public class TavernCustomerAI : BaseAI {

        public Customer customer;
        /// <summary>
        /// Seconds left before the next leave-or-move decision; it goes negative while a walk is
        /// still running.
        /// </summary>
        private float _nextMove;
        
        private const float MIN_TIME_IDLE_IN_TAVERN = 15;
        private const float MAX_TIME_IDLE_IN_TAVERN = 60;
        /// <summary>
        /// The int overload of Random.Range excludes its upper bound, so Range(0, 3) yields 0, 1 or
        /// 2, and only 0 means leaving.
        /// </summary>
        private const int CHANCE_TO_LEAVE_TAVERN = 3; // 1 chance in CHANCE_TO_LEAVE_TAVERN


        protected override void OnStart()
        {
            PlayAnimation(IDLE_ANIM, true);
            _nextMove = UnityEngine.Random.Range(MIN_TIME_IDLE_IN_TAVERN, MAX_TIME_IDLE_IN_TAVERN);

            if (customer != null)
                customer.QuestAt.onChange += OnQuestAtChangeCustomer;
        }

        private void Awake()
        {
            // Set in Awake so the flag is already in place before OnStart runs.
            _pooled = true;
        }

        private void OnQuestAtChangeCustomer(object sender, CallbackArg e)
        {
            if (customer.InQuest)
            {
                GoOutAndDestroy();
            }

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (customer != null) customer.QuestAt.onChange -= OnQuestAtChangeCustomer;
        }

        protected override void OnUpdate ()
		{
			base.OnUpdate ();

            _nextMove -= Time.deltaTime;
            // Requiring no current path keeps a new decision from replacing a walk that is still
            // under way.
            if (currentPath == null && _nextMove < 0)
            {
                if (UnityEngine.Random.Range(0, CHANCE_TO_LEAVE_TAVERN) == 0)
                {
                    GoOutAndDestroy();
                    return;
                }

                NavMeshNode node = floor.GetFreeNavNode(eFloorId.eTavern, this);
                Vector2i start = new Vector2i(_isoX, _isoY);
                currentPath = floor.FindPath(start, node.isoPosition, this);
            }
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eTavern;
        }

        protected override void OnArrivedAtTarget()
        {
            base.OnArrivedAtTarget();
            // Restarts the idle countdown on arrival, so the next decision comes only after
            // another full idle period.
            _nextMove = UnityEngine.Random.Range(MIN_TIME_IDLE_IN_TAVERN, MAX_TIME_IDLE_IN_TAVERN);
        }
    }
}
