/*
 * Turns spawned character templates into trainers with custom dialogue. Init looks up each
 * template in its pack by ID, keeps it in a static field and subscribes a handler to its OnSpawn
 * event. When the game spawns that character, the handler passes the live Character, the stored
 * template and the dialogue text to one of two graph builders. Both builders remove two
 * components, rename the dialogue actor and point the Trainer at a skill tree. They then rebuild
 * the dialogue tree as an intro statement, a choice node, one reply per question that loops back
 * to the intro, and the template's existing training action node. Init has to run before any of
 * these characters spawn, because every handler reads its template field.
 */
using DraveZa;
using System;
using System.Linq;
using SideLoader;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Tasks.Actions;
using NodeCanvas.Framework;
using TrainersOfSelrerex;
using static TrainersOfSelrerex.Plugin;

namespace DraveZa
{
    /// <summary>
    /// Holds no instance state: every template reference is a static field that Init sets. Calling
    /// Init again would look the templates up again and add a second subscription of each handler
    /// to whatever templates the packs return.
    /// </summary>
    public static class DialogueManager
    {
        /// <summary>
        /// Apothecary templates. Each handler passes its field to a builder, which reads its Name,
        /// so a field still null when the character spawns makes that builder throw.
        /// </summary>
        internal static SL_Character cierzoApothecary;
        internal static SL_Character bergApothecary;
        internal static SL_Character levantApothecary;
        internal static SL_Character harmattanApothecary;

        /// <summary>
        /// Gossip templates, one per town. The handlers read them the same way as the apothecary
        /// fields.
        /// </summary>
        internal static SL_Character cierzoGossip;
        internal static SL_Character bergGossip;
        internal static SL_Character levantGossip;
        internal static SL_Character monsoonGossip;
        internal static SL_Character harmattanGossip;

        /// <summary>
        /// Template from the ascend pack, built with the training choice last.
        /// </summary>
        internal static SL_Character soulMageTrainer;

        /// <summary>
        /// Templates from the mad pack. Only whisperTrainerA and mysteryMan get their dialogue
        /// rebuilt; the B and C templates get only the material coroutine.
        /// </summary>
        internal static SL_Character whisperTrainerA;
        internal static SL_Character whisperTrainerB1;
        internal static SL_Character whisperTrainerB2;
        internal static SL_Character whisperTrainerB3;
        internal static SL_Character whisperTrainerB4;
        internal static SL_Character whisperTrainerB5;
        internal static SL_Character whisperTrainerC1;
        internal static SL_Character mysteryMan;

        /// <summary>
        /// Both templates come from the main pack and both use the training-last layout, with
        /// different trees and question counts.
        /// </summary>
        internal static SL_Character loreWalkerTrainer;
        internal static SL_Character loreWalkerTrainerIntro;


        /// <summary>
        /// Reads each pack's CharacterTemplates by ID, so the packs must already hold these
        /// templates when this runs. It subscribes handlers only and builds nothing itself; all
        /// graph work happens later, once per spawn, inside the handlers.
        /// </summary>
        public static void Init()
        {
            // Apothecaries ======================================================================

            SLPack apotSLPack = SL.GetSLPack(SLPackIDs.apotSLPack);

            // --------- Cierzo Apoth ----------
            cierzoApothecary = apotSLPack.CharacterTemplates[TrainerIDs.grandCierzo];
            // Every block stores the template in its field before subscribing, so the handler
            // finds the field set whenever the event fires.
            cierzoApothecary.OnSpawn += CierzoApothecarySetup;

            // --------- Berg Apoth ----------
            bergApothecary = apotSLPack.CharacterTemplates[TrainerIDs.grandBerg];
            bergApothecary.OnSpawn += BergApothecarySetup;

            // --------- Levant Apoth ----------
            levantApothecary = apotSLPack.CharacterTemplates[TrainerIDs.grandLevant];
            levantApothecary.OnSpawn += LevantApothecarySetup;

            // --------- Harmattan Apoth ----------
            harmattanApothecary = apotSLPack.CharacterTemplates[TrainerIDs.grandHarmattan];
            harmattanApothecary.OnSpawn += HarmattanApothecarySetup;



            // Gossips ======================================================================

            SLPack gossipSLPack = SL.GetSLPack(SLPackIDs.gossipSLPack);

            // --------- Cierzo Gossip ----------
            cierzoGossip = gossipSLPack.CharacterTemplates[TrainerIDs.gossipCierzo];
            cierzoGossip.OnSpawn += CierzoGossipSetup;

            // --------- Berg Gossip ----------
            bergGossip = gossipSLPack.CharacterTemplates[TrainerIDs.gossipBerg];
            bergGossip.OnSpawn += BergGossipSetup;

            // --------- Levant Gossip ----------
            levantGossip = gossipSLPack.CharacterTemplates[TrainerIDs.gossipLevant];
            levantGossip.OnSpawn += LevantGossipSetup;

            // --------- Monsoon Gossip ----------
            monsoonGossip = gossipSLPack.CharacterTemplates[TrainerIDs.gossipMonsoon];
            monsoonGossip.OnSpawn += MonsoonGossipSetup;

            // --------- Harmattan Gossip ----------
            harmattanGossip = gossipSLPack.CharacterTemplates[TrainerIDs.gossipHarmattan];
            harmattanGossip.OnSpawn += HarmattanGossipSetup;

            // ======================================================================

            // ======================================================================

            // --------- Soul Mage Trainer ----------
            SLPack ascendSLPack = SL.GetSLPack(SLPackIDs.ascendSLPack);
            // The soul mage template is the only one taken from the ascend pack.
            soulMageTrainer = ascendSLPack.CharacterTemplates[TrainerIDs.soulMage];
            soulMageTrainer.OnSpawn += SoulMageTrainer_Setup;

            // ======================================================================

            // --------- Mad Trainers ----------
            SLPack madSLPack = SL.GetSLPack(SLPackIDs.madSLPack);

            // The main whisper trainer gets both a rebuilt dialogue and the material coroutine
            // (see WhisperTrainerA_Setup).
            whisperTrainerA = madSLPack.CharacterTemplates[TrainerIDs.whisperMain];
            whisperTrainerA.OnSpawn += WhisperTrainerA_Setup;

            // The mystery template uses the training-last layout through MysteryMan_Setup.
            mysteryMan = madSLPack.CharacterTemplates[TrainerIDs.whisperMystery];
            mysteryMan.OnSpawn += MysteryMan_Setup;

            whisperTrainerB1 = madSLPack.CharacterTemplates[TrainerIDs.whisperUpgrade1];
            // B1 to B5 and C1 all subscribe GenericMaterialSetup. Their dialogue graphs are left
            // as the template defines them, and only the material coroutine runs on spawn.
            whisperTrainerB1.OnSpawn += GenericMaterialSetup;

            whisperTrainerB2 = madSLPack.CharacterTemplates[TrainerIDs.whisperUpgrade2];
            whisperTrainerB2.OnSpawn += GenericMaterialSetup;

            whisperTrainerB3 = madSLPack.CharacterTemplates[TrainerIDs.whisperUpgrade3];
            whisperTrainerB3.OnSpawn += GenericMaterialSetup;

            whisperTrainerB4 = madSLPack.CharacterTemplates[TrainerIDs.whisperUpgrade4];
            whisperTrainerB4.OnSpawn += GenericMaterialSetup;

            whisperTrainerB5 = madSLPack.CharacterTemplates[TrainerIDs.whisperUpgrade5];
            whisperTrainerB5.OnSpawn += GenericMaterialSetup;

            whisperTrainerC1 = madSLPack.CharacterTemplates[TrainerIDs.whisperSecret1];
            whisperTrainerC1.OnSpawn += GenericMaterialSetup;

            // --------- Lore Walker Trainers ----------
            SLPack mainSLPack = SL.GetSLPack(SLPackIDs.mainSLPack);
            
            // Two distinct templates from the main pack, each with its own handler and tree ID.
            loreWalkerTrainer = mainSLPack.CharacterTemplates[TrainerIDs.loreWalker];
            loreWalkerTrainer.OnSpawn += LoreWalkerTrainer_Setup;

            loreWalkerTrainerIntro = mainSLPack.CharacterTemplates[TrainerIDs.loreWalkerIntro];
            loreWalkerTrainerIntro.OnSpawn += LoreWalkerTrainerIntro_Setup;
        }

        // ======================================================================
        // Lore Walker
        public static void LoreWalkerTrainerIntro_Setup(Character trainer, string i)
        {
            // Uses quantity 4 with the training-last layout. The choices come out as ask2, ask3
            // and ask4 at indices 0 to 2, with "Show me the book." at index 3. Port 3 therefore
            // leads to the training action, and ports 0 to 2 lead to the three replies and then
            // back to the intro.
            AlternateTrainer_Setup(trainer, loreWalkerTrainerIntro, 4, TreeIDs.treeLoreWalkerIntro,
                "Out of Time... Destiny... timelines... maybe if I use this for... What? Are you here to tell me I'm crazy too? I'm trying to understand my book in peace.",
                "Show me the book.",
                "Out of time? For what?", 
                "The end of Cierzo. Conflict is suppostedly brewing in Chersonese and it may destroy us all. According to this book, it MUST happen. Something about the true timeline... whatever that means. I wonder if this has something to do with my friend recruiting for the Vendavel...",
                "What book?",
                "This... I found it while fishing. It seems to contain prophecies and incantations. It speaks about the true timeline and how events, good or bad, must be preserved intact. I have only decyphered part of it so far... it's... intriguing.",
                "Do you believe all this?",
                "It seems quite detailed... and it somehow all makes sense. Tell you what: If the prophecies come true; If something really bad happens in Cierzo... meet me outside by the gates. We can escape together. Deal?");
        }

        /// <summary>
        /// Handler for the later lore walker template. It follows the same pattern as the intro
        /// version but uses a different tree and one more question.
        /// </summary>
        public static void LoreWalkerTrainer_Setup(Character trainer, string i)
        {
            // Quantity 5 is the largest count AlternateTrainer_Setup accepts parameters for. The
            // four questions take ports 0 to 3, and "Teach me time magic!" takes port 4.
            AlternateTrainer_Setup(trainer, loreWalkerTrainer, 5, TreeIDs.treeLoreWalker,
                "It seems my purpose in this time is complete. The True Timeline was preserved. Cierzo is no more. As it should be. You again? or have we not meet in this timeline?",
                "Teach me time magic!",
                "You did this to Cierzo?",
                "I only made sure everything happened how it was meant to happen. The true timeline must not be altered.",
                "Wheren't you a fisher?",
                "Ah so we met in this timeline. In another time, I was a fisher, yes. But the primal fall of Cierzo opened my eyes. I am now a lore-walker. I step through the eras, past and future, to preserve the true timeline.",
                "What is the true timeline?",
                "The scourge. The rise of Elatt. The fall of Cierzo. Events that need to happen, in order for the Nine Dot Sages to maintain reality. Sometimes, however, `anomalies` happen and we have to intervene.",
                "Can I become a Lore-Walker?",
                "That is not for me to decide. But since your actions or lack of them resulted in the foretold outcome: I can teach you some time magic.");
        }

        // ======================================================================
        // Mad Trainers

        private static string teaserAsk = "Heard any new rumors lately?";
        /// <summary>
        /// teaserAsk and teaserAnswer are shared by the gossip handlers as one extra question and
        /// answer. Berg, Levant, Monsoon and Harmattan pass them as ask7 and reply7, so they appear
        /// as the last choice, at port 6.
        /// </summary>
        private static string teaserAnswer = "I heard rumors of some Kazite Shinobi that might be traveling to train in Selrerex in the future. I heard they can cast some unusual kind of rune-like manaless magic called Ninjutsu! I should know more soon... \n\n >(v6.0 Update soon)<";

        /// <summary>
        /// Handler for the main whisper trainer. It rebuilds the dialogue first and then starts the
        /// material coroutine.
        /// </summary>
        public static void WhisperTrainerA_Setup(Character trainer, string i)
        {
            GenericTrainerSetup(trainer, whisperTrainerA, 4, TreeIDs.treeWhispMain,
                "You bring the skull... You have been chosen... Let me show you... True Whispers... True Madness... You will be a Mad Whisperer...",
                "Teach me. I am ready to serve.",
                "What is this skull?",
                "The skull of the first whisperer... You are now bound... She will guide you... Riddles she speaks...Listen well.",
                "What is a Mad Whisperer?",
                "Servants of the void... Bringers of truth... Catalyst of their will...",
                "Are there more of you?",
                "Eye of Servitude... it opens your eyes... to the other Whisperers... to the truth... all over Selrerex...");

            // The coroutine is hosted by Plugin.Instance, not by the trainer. It runs over later
            // frames, after this handler returns, and Unity stops it if the plugin's object is
            // disabled or destroyed.
            Plugin.Instance.StartCoroutine(VFXManager.DelayedApplyMaterials(trainer));
        }

        /// <summary>
        /// Handler for the mystery template. It uses the training-last builder, so the accept line
        /// comes after the questions.
        /// </summary>
        public static void MysteryMan_Setup(Character trainer, string i)
        {
            // Quantity 3 with the training-last layout gives two questions at ports 0 and 1. The
            // gift line is passed as askTrain, so port 2 runs the training action.
            AlternateTrainer_Setup(trainer, mysteryMan, 3, TreeIDs.treeWhispMystery,
                "Ah! welcome! welcome! Here I have a gift for you. No takebacks! he he...",
                "A gift? What are you talking about?",
                "What? Who are you? What are you doing here",
                "Ah yes, yes... I am and I am here. Please take my gift. All yours. Take it.. he he...he...",
                "Are you ok? How did you end up in here?",
                "He he he... yes, yes, yes...yes... Please take it. Take it away from me... No returns... he he he...");
        }

        /// <summary>
        /// Used as the handler for six templates. It changes no components or dialogue and only
        /// queues the material coroutine for the spawned character; the string argument is ignored.
        /// </summary>
        public static void GenericMaterialSetup(Character trainer, string i)
        {
            Plugin.Instance.StartCoroutine(VFXManager.DelayedApplyMaterials(trainer));
        }

        // ======================================================================
        // Apothecaries

        public static void CierzoApothecarySetup(Character trainer, string i)
        {
            // Quantity 4 with training first gives "What can you teach me?" at port 0 and three
            // question/reply pairs on ports 1 to 3.
            GenericTrainerSetup(trainer, cierzoApothecary, 4, TreeIDs.treeGrandCierzo,
                "Are you my new assistant?",
                "What can you teach me?",
                "You need an assistant?",
                "I... I guess? My old assistant died in that damned wreckage everyone is talking about. But I can't ask for a replacement yet...",
                "Is this all you can teach me?",
                "Sadly, yes. But other Apothecaries in each major city can teach you their own regional recipees.",
                "What's the difference with normal alchemy?",
                "We apothecaries focus on field experimentation. We don't require a workstation. We just need the right ingredients and the right amount. Anytime.");
        }

        /// <summary>
        /// Handler for the Berg apothecary template.
        /// </summary>
        public static void BergApothecarySetup(Character trainer, string i)
        {
            // Quantity 3 stops before ask4, so ask4 and reply4 keep their empty defaults and are
            // never added as choices or nodes.
            GenericTrainerSetup(trainer, bergApothecary, 3, TreeIDs.treeGrandBerg,
                "I've just relocated. If you want to learn my unique recipes, come back another time. Right now I can only share chersoneese recipes.",
                "Can you teach me anything?",
                "What can you tell me about the region?",
                "The ghosts of emercar may seem like a threat to others... To me? They are perfect for experimentation.",
                "I want to learn more apothecary recipes.",
                "Well... Apothecaries in Levant or Harmattan have their unique regional recipes. I'm still not ready to share my own recipes. Perhaps in the future...");
        }

        /// <summary>
        /// Handler for the Levant apothecary template. It has the same shape as Berg, a train
        /// choice plus two questions, with its own tree ID.
        /// </summary>
        public static void LevantApothecarySetup(Character trainer, string i)
        {
            // Choices come out as the train line at index 0 and the two questions at 1 and 2. Each
            // question's reply returns to the intro.
            GenericTrainerSetup(trainer, levantApothecary, 3, TreeIDs.treeGrandLevant,
                "What is it you need, peasant?",
                "I want to learn your crafts",
                "What can you tell me about the region?",
                "The desert can be deadly for likes of you, but for people of stature, it's natural ingredients are perfect for owr needs.",
                "Who can teach me more?",
                "All civilized cities in Selrerex have their own Grand Apothecary with unique regional recipes. However, I doubt they'd be as kind as me to treat with a lowlife as yourself.");
        }

        /// <summary>
        /// Handler for the Harmattan apothecary template, again a train choice plus two questions.
        /// </summary>
        public static void HarmattanApothecarySetup(Character trainer, string i)
        {
            // With quantity 3, three reply-free choices would be an error in the graph; here
            // exactly two reply nodes (node5, node6) are created to match the two questions.
            GenericTrainerSetup(trainer, harmattanApothecary, 3, TreeIDs.treeGrandHarmattan,
                "Ah an adventurer! Need your wounds healed again?",
                "I wish to learn from you",
                "What can you tell me about the region?",
                "Automata are everywhere. The corruption is getting out of hand. But some materials out there are really worth it.",
                "Are there other Apothecaries like you?",
                "Grand Apothecaries? Most cities have one of us at their service. I heard even a fishing village has one nowadays. We all have our own unique recipes though.");
        }

        // ======================================================================
        // Gossips

        public static void CierzoGossipSetup(Character trainer, string i)
        {
            GenericTrainerSetup(trainer, cierzoGossip, 7, TreeIDs.treeGossipBerg,
                "Yes? What do you need my friend? Interested in the latest gossip? Or are you here to learn some self defence?",
                "Self defence? I'm interested.",
                "Have you heard anything about some ''wizard gunslingers?''",
                "Oh you mean those three Spellslingers some lawmen where looking for? I don't know much, but I heard one of them joined the Montcalm Clan. No idea about the other two, but I saw one of them talk to the traders of Harmattan before leaving.",
                "A missing watcher who tapped into Soul-Magic... have you heard anything?",
                "Pffft... rumors. Those watchers spend their whole life secluded in the main Conflux Chambers up in conflux mountain. I'm sure she died of old age. Maybe a mana-user could Reveal Souls of the dead and find her there?",
                "Do you know anything about a Madman talking about Whispers?",
                "Oh no no. Stay away from him. The man seems to be living with in a hyenas den nearby. HYENAS! He's always alone, but he always seems to be talking to someone.. or something. Who knows what that Mad man is doing...",
                "What about the newly appointed Apothecaries?",
                "Grand Apothecary Emo is just settling in in Alchemist Helmi's study, near the fountain. His unique chersoneese recipes might come in handy for you.",
                "Do you believe in time travel?",
                "By Elatt! You too?... The kid at the docks near the purifier claims to know the future! THE FUTURE! Something about a book and time wizards and the end of the world! First we get the madman and now a doomsayer. Oh what has Cierzo turned into!",
                "Head anything new lately?",
                "I heard rumors that some Kazite Shinobi might be traveling to Chersonese in the future. I heard they can cast some unusual kind of manaless magic called Ninjutsu!\n\n [v6.0 Update soon]", teaserAsk, teaserAnswer);
        }

        /// <summary>
        /// Handler for the Berg gossip template.
        /// </summary>
        public static void BergGossipSetup(Character trainer, string i)
        {
            // Every gossip handler passes the same tree UID, so every gossip points its Trainer at
            // one skill tree. In this call teaserAsk and teaserAnswer fill ask7 and reply7, which
            // makes them the last visible choice.
            GenericTrainerSetup(trainer, bergGossip, 7, TreeIDs.treeGossipBerg,
                "Hello there. Here for the latest gossip? Or do you want to learn about self defence?",
                "Self Defence sounds useful. Teach me!",
                "Know anything about some magical gunslingers?", 
                "Oh you mean those Spellslingers who visited Cierzo? I heard they fleed to Levant and Harmattan. However, people of Cierzo say that another one of them joined the Montcalm Clan.",
                "Heard anything about the soul-watcher who died?", 
                "Ah yes. They say a watcher delved too deep into Soul-Magic in the main Conflux Chambers up in conflux mountain. She died from it. Maybe a mana-user could Reveal her Soul as a summoning?.",
                "Anything about some people going Mad? Something about them hearing Whispers?", 
                "Chersonese folk have been talking about a mysterious crazy man living in the hyenas den. Something about voices and the end times. If you go back to Chersonese, be careful. Please stay away from the hyenas.", 
                "Is there a Grand Apothecary in Berg?", 
                "Grand Apothecary Avrixel hasn't fully stablished himself in Berg. He won't share his unique recipes just yet, but he can gladly teach you Cierzo's. Vay the alchemist is helping him settle in.",
                "Did you hear about the time traveler?", 
                "Gossip speaks of a new doomsayer claiming the end is coming to Cierzo. The craziest people always seem to come from there. It's probably the smell of fish everywhere. And don't get me started on their ceviche...", teaserAsk, teaserAnswer, "", "");
        }

        /// <summary>
        /// Handler for the Levant gossip template.
        /// </summary>
        public static void LevantGossipSetup(Character trainer, string i)
        {
            // Same count and layout as the other gossips: training at port 0, five own questions
            // on ports 1 to 5, and the shared teaser on port 6.
            GenericTrainerSetup(trainer, levantGossip, 7, TreeIDs.treeGossipBerg,
                "Yes? Did you bring me my drink? Ah not a servant? Then I'll assume you are here for gossip? Or to learn about self defence?",
                "I'd like to learn from you. Surviving here is tough.",
                "I'm looking for some magical gunslingers...", 
                "Ah! You are looking for Mr Marston? Here is right over there. On the second floor.",
                "Heard anything about Soul-Magic?", 
                "I know little about it. A dead watcher who abussed mana or something like the sort. I don't know much, but I'm sure someone in Berg's or Cierzo's Inn could know more.",
                "Seen anything strange lately? People going Mad?", 
                "Actually yeah. Quite recently. They say a mysterious man in Chersonese went crazy. Talking about the end, the voices and other nonsense. My Inn friends at Berg or Cierzo might know more.", 
                "Does Levant have its own Apothecaries?", 
                "Grand Apothecary Faeryn can be quite rude, but he might just teach you some of his unique levantine recipes regardless. He is over by the local alchemy shop.",
                "Know anything about this supposted time traveler?", 
                "Always those blue chamber people and their crazy talk. There's suppostedly a time traveling wizard among them. Can't you see? They only want to scare the people of Levant.", teaserAsk, teaserAnswer, "", "");
        }

        /// <summary>
        /// Handler for the Monsoon gossip template.
        /// </summary>
        public static void MonsoonGossipSetup(Character trainer, string i)
        {
            // Seven choices with training first. Only the text differs from the other gossips; the
            // graph shape and tree UID are the same.
            GenericTrainerSetup(trainer, monsoonGossip, 7, TreeIDs.treeGossipBerg,
               "Hello there, traveler! Came here looking for Elatts wisdom too? Or here for the latest gossip? Maybe some teachings in self defence?",
               "I'd like to learn from you, actually.",
               "Have you heard about some gunslinger wizards?", 
               "Oh I'm afraid I havent heard much about wizards. But rumors say some strange gunmen recently arrived to Levant and Harmattan.",
               "Heard about Soul-Magic? Where to learn about it?", 
               "I've only heard the rumors of the watcher who abussed his powers to drain mana from captured souls. She died apparently. Maybe one of my friends at Berg's Inn or even Cierzo's will know more.",
               "Do you know anything about the rumors of people going Mad?", 
               "Hopefully it's nothing but rumors. However, a personal friend of mine claimed to see some strange ghostly figures in Chersonese. You should ask someone in Berg or Cierzo. Perhaps at the Inn.", 
               "Where can I find Monsoon's Grand Apothecary?", 
               "I wish I knew. It seems he got lost in his way here or something. Maybe someday he will be available.", 
               "Heard anything about a time traveler?", 
               "I did hear something about a kid who found a book filled with time gibberish in the shores of Cierzo. Heresy I say. Do not pay attention to crazy talk.", teaserAsk, teaserAnswer, "", "");
        }

        /// <summary>
        /// Handler for the Harmattan gossip template.
        /// </summary>
        public static void HarmattanGossipSetup(Character trainer, string i)
        {
            // Follows the gossip pattern. Picking any of the six questions shows its reply and
            // then the intro again, so the player can keep asking until they choose training.
            GenericTrainerSetup(trainer, harmattanGossip, 7, TreeIDs.treeGossipBerg,
                "Need something? Would you like to heard some gossip from all over Selrerex? Oh! Or have you heard about my amazing self defence techniques?",
                "Self defence techniques eh? Show me!",
                "I'm looking for some wizardly gunmen. Know anything?", 
                "Oh but your search just finished. Mr Morgan over there by the fire is probably who you are looking for.",
                "Know anything about the deseased Soul-Mage?", 
                "Oh poor woman. Spending all her life studying mana just to be killed by it. Some say it's possible to speak to the dead in Conflux Mountain somehow. You should ask my friends back in Berg or Cierzo.",
                "Have you heard about people going mad? Some even taking their lives?",
                "Horrible stuff honestly. There were many cases of people claiming to find a talking skull in Chersonese. A TALKING SKULL! Can you believe it? I don't know much. But people in Cierzo or Berg could know more.", 
                "I'm looking for the regional Grand Apothecary..", 
                "Grand Apothecary Stormen is usually experimenting in the local market, next to the alchemist store. Robyn Garnet and him can usually be seen together.", 
                "Know anything about the supposted time traveler?", 
                "Not really, but I did hear an ancient book recently washed ashore in Cierzo. People say it is filled with doom propaganda and prophecies for the future. Those fisher folk sure are a superstitious bunch.", teaserAsk, teaserAnswer, "", "");
        }

        // ======================================================================

        // ======================================================================
        // Soul Mage

        public static void SoulMageTrainer_Setup(Character trainer, string i)
        {
            // Quantity 3 with training last gives two questions at ports 0 and 1, with the "ready
            // to tap into soul magic" line at port 2 leading to the training action.
            AlternateTrainer_Setup(trainer, soulMageTrainer, 3, TreeIDs.treeSoulMage, 
                "You... you summoned me. How? Could it be you have a strong mana connection? I am Mel, former watcher of the leylines.", 
                "I know it's dangers. But I'm ready to tap into soul magic.", 
                "What happened to you? How did you end up a ghost?", 
                "I went too far. As I tapped into the leylines I couldnt never have enough. I needed more and more mana. That's how I started delving into an ancient kind of magic: Soul Magic.", 
                "What is this Soul Magic? How is it connected to the leylines and your death?", 
                "All living creatures posses mana living inside of them. Just not everyone opens the doors to manifest it. Soul Magic consists on using creatures mana to your advantage. But I tapped too far... I ended up turning my whole being into mana itself.");

        }

        // ======================================================================



        public static void GenericTrainerSetup(Character trainer, SL_Character currentCharacter, int quantity, string treeUID,
            string introDialogue, string askTrain, string ask2, string reply2, string ask3, string reply3, string ask4 = "", string reply4 = "",
            string ask5 = "", string reply5 = "", string ask6 = "", string reply6 = "", string ask7 = "", string reply7 = "", string ask8 = "", string reply8 = "")
        {
            // Delete unwanted benefits
            UnityEngine.Object.DestroyImmediate(trainer.GetComponent<CharacterStats>());
            // DestroyImmediate removes the components at once instead of at the end of the frame,
            // so nothing later in this same spawn callback can still find them on the character.
            UnityEngine.Object.DestroyImmediate(trainer.GetComponent<StartingEquipment>());

            // Update names
            DialogueActor dialogueActor = trainer.GetComponentInChildren<DialogueActor>();
            // The display name is taken from the template passed in, so passing a null template
            // throws at this point, before any graph change.
            dialogueActor.SetName(currentCharacter.Name);

            // Set skill tree of trainer
            var trainComponent = trainer.GetComponentInChildren<Trainer>();
            // The Trainer's skill tree is set from the caller's tree ID string. This is the only
            // thing that differs between trainers that share a dialogue layout.
            trainComponent.m_skillTreeUID = new UID(treeUID);

            // The controller's existing graph is edited in place. Its node at index 1 is later
            // cast to ActionNode and its action to TrainDialogueAction; if the template's graph
            // has anything else there, one of the casts gives null and the Trainer assignment
            // throws.
            var graph = trainer.GetComponentInChildren<DialogueTreeController>().graph;

            var actorParams = (graph as DialogueTree)._actorParameters;
            // Actor slot 0 is bound to this character's DialogueActor. The statement nodes use the
            // same actor name, so their lines are spoken by this trainer.
            actorParams[0].actor = dialogueActor;
            actorParams[0].name = dialogueActor.name;

            // Node 1. Introduction statement as root
            var node1 = graph.AddNode<StatementNodeExt>();
            node1.statement = new NodeCanvas.DialogueTrees.Statement(introDialogue);
            node1.SetActorName(dialogueActor.name);

            // Node 3. Multiple choice asks
            var node3 = graph.AddNode<MultipleChoiceNodeExt>();
            // askTrain always goes first. Each further question is added only when quantity
            // reaches its number, so ask k sits at index k - 1 and matches output port k - 1 wired
            // below. Example: quantity 4 gives askTrain, ask2, ask3, ask4 at indices 0 to 3.
            // Values above 8 add nothing more.
            node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = askTrain } });
            if (quantity >= 2)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask2 } });
            }
            if (quantity >= 3)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask3 } });
            }
            if (quantity >= 4)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask4 } });
            }
            if (quantity >= 5)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask5 } });
            }
            if (quantity >= 6)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask6 } });
            }
            if (quantity >= 7)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask7 } });
            }
            if (quantity >= 8)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask8 } });
            }
            // Connect node 4 to play the training dialogue
            var node4 = graph.allNodes[1] as ActionNode;
            (node4.action as TrainDialogueAction).Trainer = new NodeCanvas.Framework.BBParameter<Trainer>(trainComponent);

            // Node 5. Replies
            StatementNodeExt node5 = null;
            // Reply nodes start as null and are created only for questions that exist. The null
            // checks further down then skip both the list entry and the edges for any missing
            // question.
            StatementNodeExt node6 = null;
            StatementNodeExt node7 = null;
            StatementNodeExt node8 = null;
            StatementNodeExt node9 = null;
            StatementNodeExt node10 = null;
            StatementNodeExt node11 = null;
            if (quantity >= 2)
            {
                // Reply nodes are created in question order: node5 answers ask2, node6 answers
                // ask3, and so on up to node11 for ask8.
                node5 = graph.AddNode<StatementNodeExt>();
                node5.statement = new Statement(reply2);
                node5.SetActorName(dialogueActor.name);
            }
            if (quantity >= 3)
            {
                node6 = graph.AddNode<StatementNodeExt>();
                node6.statement = new Statement(reply3);
                node6.SetActorName(dialogueActor.name);
            }
            if (quantity >= 4)
            {
                node7 = graph.AddNode<StatementNodeExt>();
                node7.statement = new Statement(reply4);
                node7.SetActorName(dialogueActor.name);
            }
            if (quantity >= 5)
            {
                node8 = graph.AddNode<StatementNodeExt>();
                node8.statement = new Statement(reply5);
                node8.SetActorName(dialogueActor.name);
            }
            if (quantity >= 6)
            {
                node9 = graph.AddNode<StatementNodeExt>();
                node9.statement = new Statement(reply6);
                node9.SetActorName(dialogueActor.name);
            }
            if (quantity >= 7)
            {
                node10 = graph.AddNode<StatementNodeExt>();
                node10.statement = new Statement(reply7);
                node10.SetActorName(dialogueActor.name);
            }
            if (quantity >= 8)
            {
                node11 = graph.AddNode<StatementNodeExt>();
                node11.statement = new Statement(reply8);
                node11.SetActorName(dialogueActor.name);
            }

            // Setup graph nodes
            graph.allNodes.Clear();
            // The node list is emptied and rebuilt with only the intro, the choice node, the
            // reused training node and the created replies. The template's other nodes are
            // dropped. Example: quantity 3 yields [node1, node3, node4, node5, node6].
            graph.allNodes.Add(node1);
            graph.allNodes.Add(node3);
            graph.allNodes.Add(node4);
            // The quantity test and the null test always agree here, because a reply node exists
            // only when the same quantity test passed above.
            if(quantity >= 2 && node5 != null)
            {
                graph.allNodes.Add(node5);
            }
            if (quantity >= 3 && node6 != null)
            {
                graph.allNodes.Add(node6);
            }
            if (quantity >= 4 && node7 != null)
            {
                graph.allNodes.Add(node7);
            }
            if (quantity >= 5 && node8 != null)
            {
                graph.allNodes.Add(node8);
            }
            if (quantity >= 6 && node9 != null)
            {
                graph.allNodes.Add(node9);
            }
            if (quantity >= 7 && node10 != null)
            {
                graph.allNodes.Add(node10);
            }
            if (quantity >= 8 && node11 != null)
            {
                graph.allNodes.Add(node11);
            }
            // The intro is the entry node, so every conversation with this trainer starts at the
            // greeting.
            graph.primeNode = node1;
            // There is a single edge from the intro to the choice node; the choice node is the
            // only branching point in the graph.
            graph.ConnectNodes(node1, node3);
            // The third argument is the choice node's output index and pairs with the choice at
            // that position, so port 0, the training request, leads straight to the action node.
            graph.ConnectNodes(node3, node4, 0);
            if (quantity >= 2 && node5 != null)
            {
                // Each reply connects back to the intro, so after an answer the dialogue returns
                // to the greeting and the choices instead of ending. Example: picking ask3 follows
                // port 2 to node6, then node1.
                graph.ConnectNodes(node3, node5, 1);
                graph.ConnectNodes(node5, node1);
            }
            if (quantity >= 3 && node6 != null)
            {
                graph.ConnectNodes(node3, node6, 2);
                graph.ConnectNodes(node6, node1);
            }
            if (quantity >= 4 && node7 != null)
            {
                graph.ConnectNodes(node3, node7, 3);
                graph.ConnectNodes(node7, node1);
            }
            if (quantity >= 5 && node8 != null)
            {
                graph.ConnectNodes(node3, node8, 4);
                graph.ConnectNodes(node8, node1);
            }
            if (quantity >= 6 && node9 != null)
            {
                graph.ConnectNodes(node3, node9, 5);
                graph.ConnectNodes(node9, node1);
            }
            if (quantity >= 7 && node10 != null)
            {
                graph.ConnectNodes(node3, node10, 6);
                graph.ConnectNodes(node10, node1);
            }
            if (quantity >= 8 && node11 != null)
            {
                graph.ConnectNodes(node3, node11, 7);
                graph.ConnectNodes(node11, node1);
            }
            // The trainer's GameObject is activated only after its components, names and graph are
            // in their final state.
            trainer.gameObject.SetActive(true);
        }

        /// <summary>
        /// Builds the same graph as GenericTrainerSetup, but the training choice comes after the
        /// questions, and only ask2 to ask5 are accepted. The reused training node is also placed
        /// last in the node list instead of third.
        /// </summary>
        public static void AlternateTrainer_Setup(Character trainer, SL_Character currentCharacter, int quantity, string treeUID,
            string introDialogue, string askTrain, string ask2, string reply2, string ask3, string reply3, string ask4 = "", string reply4 = "",
            string ask5 = "", string reply5 = "")
        {
            // Delete unwanted benefits
            UnityEngine.Object.DestroyImmediate(trainer.GetComponent<CharacterStats>());
            // The component removal, naming and tree setup match GenericTrainerSetup step for
            // step, so both layouts start from the same trainer state.
            UnityEngine.Object.DestroyImmediate(trainer.GetComponent<StartingEquipment>());

            // Update names
            DialogueActor dialogueActor = trainer.GetComponentInChildren<DialogueActor>();
            dialogueActor.SetName(currentCharacter.Name);

            // Set skill tree of trainer
            var trainComponent = trainer.GetComponentInChildren<Trainer>();
            trainComponent.m_skillTreeUID = new UID(treeUID);

            // The training action is again taken from index 1 of the template graph before that
            // list is cleared, so the same template-shape requirement applies.
            var graph = trainer.GetComponentInChildren<DialogueTreeController>().graph;

            var actorParams = (graph as DialogueTree)._actorParameters;
            actorParams[0].actor = dialogueActor;
            actorParams[0].name = dialogueActor.name;

            // Node 1. Introduction statement as root
            var node1 = graph.AddNode<StatementNodeExt>();
            node1.statement = new NodeCanvas.DialogueTrees.Statement(introDialogue);
            node1.SetActorName(dialogueActor.name);

            // Node 3. Multiple choice asks
            var node3 = graph.AddNode<MultipleChoiceNodeExt>();
            // Questions go first, at indices 0 to quantity - 2. askTrain is then appended after
            // them, which places it at index quantity - 1 for quantity 1 to 5.
            if (quantity >= 2)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask2 } });
            }
            if (quantity >= 3)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask3 } });
            }
            if (quantity >= 4)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask4 } });
            }
            if (quantity >= 5)
            {
                node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = ask5 } });
            }
            // askTrain is added in every case, so the choice list is never empty; with quantity 1
            // it is the only choice, at index 0.
            node3.availableChoices.Add(new MultipleChoiceNodeExt.Choice() { statement = new Statement() { text = askTrain } });
            // Connect node 4 to play the training dialogue
            var node4 = graph.allNodes[1] as ActionNode;
            (node4.action as TrainDialogueAction).Trainer = new NodeCanvas.Framework.BBParameter<Trainer>(trainComponent);

            // Node 5. Replies
            StatementNodeExt node5 = null;
            StatementNodeExt node6 = null;
            StatementNodeExt node7 = null;
            StatementNodeExt node8 = null;
            if (quantity >= 2)
            {
                // node5 answers ask2 at choice 0, one index lower than in GenericTrainerSetup
                // because no training choice comes before it.
                node5 = graph.AddNode<StatementNodeExt>();
                node5.statement = new Statement(reply2);
                node5.SetActorName(dialogueActor.name);
            }
            if (quantity >= 3)
            {
                node6 = graph.AddNode<StatementNodeExt>();
                node6.statement = new Statement(reply3);
                node6.SetActorName(dialogueActor.name);
            }
            if (quantity >= 4)
            {
                node7 = graph.AddNode<StatementNodeExt>();
                node7.statement = new Statement(reply4);
                node7.SetActorName(dialogueActor.name);
            }
            if (quantity >= 5)
            {
                node8 = graph.AddNode<StatementNodeExt>();
                node8.statement = new Statement(reply5);
                node8.SetActorName(dialogueActor.name);
            }

            // Setup graph nodes
            graph.allNodes.Clear();
            // The intro and choice node lead the list, the replies follow, and the training node
            // is added last.
            graph.allNodes.Add(node1);
            graph.allNodes.Add(node3);
            if (quantity >= 2 && node5 != null)
            {
                graph.allNodes.Add(node5);
            }
            if (quantity >= 3 && node6 != null)
            {
                graph.allNodes.Add(node6);
            }
            if (quantity >= 4 && node7 != null)
            {
                graph.allNodes.Add(node7);
            }
            if (quantity >= 5 && node8 != null)
            {
                graph.allNodes.Add(node8);
            }
            // Putting the training node after the replies makes the list order mirror the choice
            // order. Example: quantity 3 yields [node1, node3, node5, node6, node4].
            graph.allNodes.Add(node4);
            graph.primeNode = node1;
            graph.ConnectNodes(node1, node3);
            if (quantity >= 2 && node5 != null)
            {
                // Reply ports start at 0 because the questions come before the training choice.
                graph.ConnectNodes(node3, node5, 0);
                graph.ConnectNodes(node5, node1);
            }
            if (quantity >= 3 && node6 != null)
            {
                graph.ConnectNodes(node3, node6, 1);
                graph.ConnectNodes(node6, node1);
            }
            if (quantity >= 4 && node7 != null)
            {
                graph.ConnectNodes(node3, node7, 2);
                graph.ConnectNodes(node7, node1);
            }
            if (quantity >= 5 && node8 != null)
            {
                graph.ConnectNodes(node3, node8, 3);
                graph.ConnectNodes(node8, node1);
            }
            // The training port is quantity - 1. For the soul mage's quantity 3 the choices are
            // ask2, ask3 and askTrain, so port 2 leads to the training action. The index matches
            // askTrain's position only for quantity 1 to 5, because at most four questions are
            // added before it.
            graph.ConnectNodes(node3, node4, quantity - 1);
            // Activation comes last here too, after the graph has been fully rebuilt.
            trainer.gameObject.SetActive(true);
        }
    }
}
