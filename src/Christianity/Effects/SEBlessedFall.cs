/*
 * Blessing effect that cancels all fall damage and resets its remaining time to the configured
 * duration on every update.
 */
using UnityEngine;

public class SEBlessedFall : StatusEffect {
  public override void UpdateStatusEffect(float dt) {
    base.UpdateStatusEffect(dt);
    this.m_ttl = Christianity.Christianity.BlessingDurationConfig.Value;
  }

  public override void ModifyFallDamage(float baseDamage, ref float damage) {
    damage = 0f;
  }

  public override string GetTooltipString() {
    return Localization.instance.Localize("$blessing_tooltip_1");
  }
}
