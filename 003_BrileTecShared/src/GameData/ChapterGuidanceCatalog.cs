/*
 * Holds a fixed, read-only table of short gameplay hints for walkthrough chapters. Each hint is
 * keyed by a lowercase id and carries the same advice in English, Turkish and French. The table is
 * built once, when the class is first used, and there is no lookup method here. A caller that
 * needs one chapter's hint must search All by id. Nothing in the array literal checks that ids are
 * distinct, so keeping them unique is up to whoever adds an entry.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Walkthrough-chapter guidance, one entry per chapter id, with English, Turkish and French texts.
/// </summary>
public static class ChapterGuidanceCatalog
{
    /// <summary>
    /// Entries keep the order in which they are written, 22 of them from "attack" to "trade", so
    /// any index-based use follows that order. Named arguments fix each text to its language,
    /// whatever order the ChapterGuidance parameters are in. Several hints embed gameplay numbers
    /// as plain text: two threads with one returning every 3 s, four nearby friends healed, and two
    /// Watch helpers when alone but one for a pair. If that tuning changes, all three translations
    /// must be edited by hand, because nothing here reads those values.
    /// </summary>
    public static IReadOnlyList<ChapterGuidance> All { get; } = new[]
    {
        new ChapterGuidance(id: "attack",
            en: "Attacks commit you briefly. Strike after an enemy misses, then use its recovery window.",
            tr: "Saldırılar seni kısa süreliğine harekete bağlar. Düşman ıskaladıktan sonra vur ve toparlanma süresini kullan.",
            fr: "Une attaque vous engage brièvement. Frappez après un coup manqué et profitez du temps de récupération."),
        new ChapterGuidance(id: "resources",
            en: "Keep energy for an escape and mana for recovery. Constant skill use can leave you exposed.",
            tr: "Kaçmak için enerji, iyileşmek için mana sakla. Sürekli beceri kullanmak seni savunmasız bırakabilir.",
            fr: "Gardez de l'énergie pour fuir et du mana pour vous soigner. Enchaîner les compétences peut vous exposer."),
        new ChapterGuidance(id: "healing",
            en: "Mending Circle heals you and four nearby friends. Walls interrupt healing; enter the same room.",
            tr: "Şifa Çemberi seni ve yakındaki dört dostu iyileştirir. Duvarlar iyileşmeyi keser; aynı odaya gir.",
            fr: "Le Cercle de soin vous soigne avec quatre alliés proches. Les murs bloquent le soin : entrez dans la même pièce."),
        new ChapterGuidance(id: "training",
            en: "Training improves your character. Compare your resources and equipment before taking on a stronger group.",
            tr: "Eğitim karakterini geliştirir. Daha güçlü bir grupla savaşmadan önce kaynaklarını ve ekipmanını karşılaştır.",
            fr: "L'entraînement améliore votre personnage. Comparez vos ressources et votre équipement avant un combat plus difficile."),
        new ChapterGuidance(id: "roles",
            en: "Pursuers catch runners, archers control open lanes, and leaders protect their soldiers. Choose your first target.",
            tr: "Takipçiler kaçanları yakalar, okçular açık yolları tutar, liderler askerlerini korur. İlk hedefini dikkatle seç.",
            fr: "Les poursuivants rattrapent les fuyards, les archers tiennent les passages dégagés et les chefs protègent leurs soldats."),
        new ChapterGuidance(id: "webs",
            en: "Dodge a web before it lands. A web patch slows everyone hostile inside it; overlapping webs do not multiply the slow.",
            tr: "Ağ yere düşmeden kaç. Ağ alanı içindeki düşmanları yavaşlatır; üst üste ağlar yavaşlatmayı çarpmaz.",
            fr: "Évitez la toile avant son impact. Une zone de toile ralentit les ennemis ; les toiles superposées ne multiplient pas l'effet."),
        new ChapterGuidance(id: "exits",
            en: "A road marker shows the only exit to its destination. The Undercroft stair and Redoubt expedition have separate entrances.",
            tr: "Yol işareti, hedef bölgeye giden tek çıkışı gösterir. Mahzen merdiveninin ve Tabya seferinin ayrı girişleri vardır.",
            fr: "Le repère routier indique l'unique sortie vers sa destination. Le souterrain et l'expédition ont leurs propres entrées."),
        new ChapterGuidance(id: "gates",
            en: "A fallen Captain opens the gate for everyone for a while. Your finished chapter stays yours when the gate locks again.",
            tr: "Yenilen Kaptan kapıyı bir süreliğine herkese açar. Kapı yeniden kilitlendiğinde tamamladığın bölüm sende kalır.",
            fr: "Un capitaine vaincu ouvre la porte à tous pour un temps. Votre chapitre reste accompli quand la porte se referme."),
        new ChapterGuidance(id: "contribution",
            en: "Damage, effective healing and damage actually prevented can earn encounter credit. Overhealing does not count.",
            tr: "Hasar, etkili iyileştirme ve gerçekten önlenen hasar karşılaşma katkısı sayılabilir. Gereksiz iyileştirme sayılmaz.",
            fr: "Les dégâts, les soins effectifs et les dégâts réellement évités peuvent compter. Les soins excédentaires ne comptent pas."),
        new ChapterGuidance(id: "crafting",
            en: "Use the Smith's forge for equipment and the Tanner's rack for dressings. Recipes show exactly which materials are consumed.",
            tr: "Ekipman için Demirci'nin ocağını, sargılar için Tabakçı'nın tezgâhını kullan. Tarifler tüketilecek malzemeleri gösterir.",
            fr: "Utilisez la forge du forgeron pour l'équipement et le tanneur pour les pansements. Les recettes indiquent les matériaux consommés."),
        new ChapterGuidance(id: "inventory",
            en: "Compare complete equipment sets. A little less damage may buy enough health or resources to survive another exchange.",
            tr: "Ekipman setlerini bütün olarak karşılaştır. Biraz daha az hasar, bir sonraki çatışmayı atlatacak sağlık veya kaynak sağlayabilir.",
            fr: "Comparez les ensembles complets. Un peu moins de dégâts peut vous donner la santé ou les ressources nécessaires pour survivre."),
        new ChapterGuidance(id: "building",
            en: "Building is optional. Check placement, ownership and material costs; repair after combat or dismantle your own work.",
            tr: "İnşa etmek isteğe bağlıdır. Yerleşimi, sahipliği ve maliyeti kontrol et; savaştan sonra onar veya kendi yapını sök.",
            fr: "Construire est facultatif. Vérifiez l'emplacement, la propriété et le coût ; réparez après le combat ou démontez vos constructions."),
        new ChapterGuidance(id: "pursuit",
            en: "A hunter can catch you on open ground. Corners and well-timed movement skills can break pursuit.",
            tr: "Bir avcı seni açık arazide yakalayabilir. Köşeler ve zamanında kullanılan hareket becerileri takibi kırabilir.",
            fr: "Un chasseur peut vous rattraper à découvert. Les angles et les déplacements bien placés peuvent rompre la poursuite."),
        new ChapterGuidance(id: "threads",
            en: "You carry two threads. Each skill you cast spends one, and one returns every 3 s. Each missing thread makes skills cast one rank lower, never below rank 1.",
            tr: "İki ipliğin var. Kullandığın her beceri birini harcar; her 3 sn'de bir iplik geri gelir. Eksik her iplik becerileri bir rütbe düşük kullandırır, asla 1. rütbenin altına değil.",
            fr: "Vous disposez de deux fils. Chaque compétence lancée en consomme un, et un fil revient toutes les 3 s. Chaque fil manquant abaisse d'un rang vos compétences, jamais sous le rang 1."),
        new ChapterGuidance(id: "claims",
            en: "Claim rewards from your journal at the quest giver. A full bag keeps the reward waiting until you make room. Starter supplies are claimed once.",
            tr: "Ödülleri görev verenin yanında günlüğünden al. Çantan doluysa ödül, yer açana kadar bekler. Başlangıç erzakı yalnızca bir kez alınır.",
            fr: "Réclamez vos récompenses depuis le journal, auprès du donneur de quête. Un sac plein garde la récompense en attente. Les provisions de départ se réclament une fois."),
        new ChapterGuidance(id: "jobs",
            en: "Most jobs count only work done after you accept them. Crafting jobs need items you make yourself; buying them does not count.",
            tr: "Çoğu iş yalnızca kabul ettikten sonra yaptıklarını sayar. Üretim işleri kendi yaptığın eşyaları ister; satın almak sayılmaz.",
            fr: "La plupart des tâches ne comptent que le travail fait après les avoir acceptées. Pour l'artisanat, seuls vos propres objets comptent, pas les achats."),
        new ChapterGuidance(id: "archers",
            en: "Close on archers between shots and use cover. Move clear of a Pursuer's lunge instead of trading hits in its path.",
            tr: "Okçulara atışların arasında yaklaş ve siperden yararlan. Takipçinin atılışının önünde kalma, yolundan çekil.",
            fr: "Approchez les archers entre deux tirs et utilisez les abris. Écartez-vous de la charge d'un traqueur au lieu de rester sur sa trajectoire."),
        new ChapterGuidance(id: "pulls",
            en: "Draw one or two enemies at a time. When a group starts to surround you, back away before it closes.",
            tr: "Düşmanları birer ikişer çek. Bir grup etrafını sarmaya başlayınca, çember kapanmadan geri çekil.",
            fr: "Attirez les ennemis un ou deux à la fois. Quand un groupe commence à vous encercler, reculez avant qu'il ne se referme."),
        new ChapterGuidance(id: "undercroft",
            en: "The pump wheel, the sluice and the Broodkeeper count even if you finish them before accepting the job. The Reliquary lever opens the short way out.",
            tr: "Pompa çarkı, savak ve Yuva Bekçisi, işi kabul etmeden önce bitirsen de sayılır. Kutsal Emanet kolu kısa çıkış yolunu açar.",
            fr: "La roue de la pompe, la vanne et la gardienne de la couvée comptent même si vous les terminez avant d'accepter la tâche. Le levier du reliquaire ouvre le raccourci."),
        new ChapterGuidance(id: "waves",
            en: "Start or join a wave through the travel pad's readiness vote. Accept a wave job before the wave ends. Joining never resets a running wave or grants building rights.",
            tr: "Dalgayı yolculuk pedinin hazırlık oylamasıyla başlat ya da ona katıl. Dalga işini dalga bitmeden kabul et. Katılmak süren bir dalgayı sıfırlamaz, inşa hakkı da vermez.",
            fr: "Lancez ou rejoignez une vague par le vote de préparation du portail. Acceptez une tâche de vague avant sa fin. Rejoindre ne relance pas une vague en cours et ne donne aucun droit de construire."),
        new ChapterGuidance(id: "expeditions",
            en: "Join the Redoubt between phases at the expedition marker. Alone you get two Watch helpers, a pair gets one. After the Marshal falls, the Return Steward takes you back.",
            tr: "Tabya'ya aşamalar arasında sefer işaretinden katıl. Yalnızsan iki Gözcü yardımcısı, ikiyseniz bir tane gelir. Mareşal düşünce Dönüş Kâhyası seni geri götürür.",
            fr: "Rejoignez la redoute entre deux phases au point d'expédition. Seul, vous recevez deux aides du Guet ; à deux, un seul. Après la chute du maréchal, l'intendant du retour vous ramène."),
        new ChapterGuidance(id: "trade",
            en: "A trade needs both players to confirm, and any change asks again. The market shows its fee and tax before you list; listed goods wait in escrow.",
            tr: "Takas için iki oyuncunun da onayı gerekir; her değişiklik yeniden onay ister. Pazar, listelemeden önce ücreti ve vergiyi gösterir; listelenen mallar emanette bekler.",
            fr: "Un échange exige la confirmation des deux joueurs, et tout changement la redemande. Le marché affiche frais et taxe avant la mise en vente ; les biens attendent sous séquestre."),
    };
}
