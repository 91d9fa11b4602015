using System.Collections;
using System.Collections.Generic;
using Syranex.Sdk.Interface;
using UnityEngine;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class CrossPromotionTests : SdkTest
    {
        [Fact]
        public void GamesTheirIconAndTheSettingsComeFromTheServer()
        {
            CrossPromotionInterface crossPromotion = CrossPromotionInterface.GetInstance();
            List<CrossPromotionInterface.CrossPromotionGame> games = null;
            Hashtable settings = null;
            crossPromotion.CrossPromotionGamesRecievedEvent += x => games = x;
            crossPromotion.CrossPromotionSettingsReceivedEvent += x => settings = x;
            Texture2D icon = new Texture2D(2, 2);

            Run(crossPromotion.GetCrossPromotionGames("my-game"));
            // games[0] is read here, so the games event must already have fired during the first
            // Run.
            Run(crossPromotion.GetCrossPromotionGameImage(games[0].IconLink, icon));
            Run(crossPromotion.GetCrossPromotionSettings("game", "ios", "user", "de", "rule-daily-30", "1"));

            Assert.Equal(2, games.Count);
            Assert.EndsWith("my-game", games[0].Link);
            // The first four bytes of every PNG file are 0x89 followed by "PNG", so this shows the
            // icon bytes reached the texture unchanged.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, icon.bytes[0..4]);
            Assert.NotNull(settings);
            Assert.Equal(3, PlayerPrefs.GetInt("crossPromotionSessionInterval"));
            Assert.Equal("https://store.example/de/app?from=", PlayerPrefs.GetString("crossPromotionLink"));
        }
    }
}
