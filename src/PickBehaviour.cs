/*
 * While the pick animation state plays, the parent MonkAI cannot move. On exit it calls pick,
 * zeroes the target update timer and allows movement again.
 */
using UnityEngine;

public class PickBehaviour : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        MonkAI monkAI = (MonkAI)animator.GetComponentInParent<BaseAI>();
        monkAI.m_nomove = true;
    }

    override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        MonkAI monkAI = (MonkAI)animator.GetComponentInParent<BaseAI>();
        monkAI.pick();
        monkAI.m_updateTargetTimer = 0;
        monkAI.m_nomove = false;

    }
}
