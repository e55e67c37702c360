/*
 * Checks the viewers binding's bar: it drains over time, rises on banked roaches and kills, drops
 * on damage, and when empty hurts and slows the player until it is refilled. The static properties
 * read and write the controller's private fields through Traverse on ViewersController.Instance,
 * so tests can set the bar directly instead of waiting for it to drain.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class ViewersTests
    {
        static Traverse Controller => Traverse.Create(ViewersController.Instance);
        static float Bar { get => Controller.Field("_bar").GetValue<float>(); set => Controller.Field("_bar").SetValue(value); }
        static float Severity => Controller.Field("_severity").GetValue<float>();

        [Fact]
        public void BarDrainsOverFramesAndABankedRoachRaisesIt()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_viewers");
            Engine.Run(2f);
            float drained = Bar;
            Assert.True(drained < 100f);
            CL_GameManager.gMan.AddRoaches(1);
            Engine.Frame(0.02f);
            Assert.True(Bar > drained);
            // The HUD fill shows the bar as a fraction of 100.
            Assert.Equal(Bar / 100f, Controller.Field("_hud").Field("_fill").GetValue<UnityEngine.UI.Image>().fillAmount, 3);
            float before = Bar;
            // 10 points of fall damage must take more than 1 point off the bar.
            player.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "fall"));
            Engine.Frame(0.02f);
            Assert.True(Bar < before - 1f);
            before = Bar;
            // A denizen killed by the player raises the bar.
            new GameObject("Teeth").AddComponent<DEN_Teeth>().Kill("player");
            Engine.Frame(0.02f);
            Assert.True(Bar > before);
        }

        [Fact]
        public void EmptyBarHurtsAndSlowsThenRecoversWhenRefilled()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_viewers");
            Engine.Frame(0.02f);
            Bar = 0f;
            // Waiting the empty-damage interval plus 2 s leaves time for at least one damage tick.
            Engine.Run(ViewersConfig.EmptyDamageInterval.Value + 2f);
            Assert.True(player.health < 100f);
            float severity = Severity;
            Assert.True(severity > 0f);
            // 4 is the base move speed, the same as in a run without the binding.
            Assert.True(player.GetMoveSpeed() < 4f);
            Bar = 100f;
            Engine.Run(1f);
            Assert.True(Severity < severity);
            // Losing the perk while slowed takes the slow away with it.
            Bar = 0f;
            Engine.Run(2f);
            Assert.True(player.GetMoveSpeed() < 4f);
            player.perks.Clear();
            Engine.Frame(0.02f);
            // Once the perk is gone the speed returns to exactly 4.
            Assert.Equal(4f, player.GetMoveSpeed());
        }

        [Fact]
        public void WithoutTheBindingNothingHappens()
        {
            ENT_Player player = Loaded.StartRun();
            Engine.Run(3f);
            CL_GameManager.gMan.AddRoaches(2);
            Engine.Frame(0.02f);
            Assert.False(Controller.Field("_active").GetValue<bool>());
            Assert.Equal(100f, player.health);
            Assert.Equal(4f, player.GetMoveSpeed());
        }
    }
}
