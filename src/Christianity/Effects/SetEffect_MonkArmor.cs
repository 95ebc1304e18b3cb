/*
 * For unarmed attacks only, adds damage and push force equal to the local player's Unarmed skill
 * level times the configured factors; for example, level 20 with factor 0.5 adds 10 damage.
 */
using Christianity;
using UnityEngine;

public class SetEffect_MonkArmor : SE_Stats
{
	public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
	{
		if (skill != Skills.SkillType.Unarmed)
		{
			return;
		}
		hitData.m_damage.m_damage += Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Unarmed) * Christianity.Christianity.MonkSetDamageSkillConfig.Value;
		hitData.m_pushForce += Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Unarmed) * Christianity.Christianity.MonkSetPushForceConfig.Value;
	}
}
