/*
 * Checks that group rebirths can start only while the plug-in lives: not after it is destroyed,
 * not even on a fresh world load, and again with a new plug-in.
 */
using UnityEngine;
using Xunit;

namespace ZoneSavior.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void Awake_patches_the_world_load_and_OnDestroy_takes_the_patches_off()
        {
            using (var world = new TestWorld())
            {
                Assert.True(RebirthArchiveApi.CanStartGroup());
                Object.Destroy(world.Plugin);
                Assert.False(RebirthArchiveApi.CanStartGroup());
                world.Load();
                Assert.False(RebirthArchiveApi.CanStartGroup());
            }
            using (var world = new TestWorld()) Assert.True(RebirthArchiveApi.CanStartGroup());
        }
    }
}
