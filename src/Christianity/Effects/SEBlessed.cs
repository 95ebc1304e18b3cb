/*
 * Blessing effect whose remaining time is reset to the configured duration on every update; its
 * tooltip is localized.
 */
using UnityEngine;

public class SEBlessed : StatusEffect {
  public int type;

  public override void UpdateStatusEffect(float dt) {
    base.UpdateStatusEffect(dt);
    this.m_ttl = Christianity.Christianity.BlessingDurationConfig.Value;
  }

  public override string GetTooltipString() {
    return Localization.instance.Localize("$blessing_tooltip_0");
  }
}
