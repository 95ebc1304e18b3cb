/*
 * On entering the pray state, the parent MonkAI stops moving and the blessing clip plays. On exit,
 * all of its targets are reset and movement resumes.
 */
using UnityEngine;


public class PrayBehaviour : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        MonkAI monkAI = (MonkAI)animator.GetComponentInParent<BaseAI>();
        monkAI.m_nomove = true;

        Christianity.Christianity.audioClips.TryGetValue("blessing.mp3", out AudioClip worldAudioClip);
        // The clip plays at the local player's position rather than at the monk's.
        AudioSource.PlayClipAtPoint(worldAudioClip, Player.m_localPlayer.transform.position, 1f);
    }

    override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        MonkAI monkAI = (MonkAI)animator.GetComponentInParent<BaseAI>();
        monkAI.resetAllTargets(true);
        monkAI.m_nomove = false;
    }
}
