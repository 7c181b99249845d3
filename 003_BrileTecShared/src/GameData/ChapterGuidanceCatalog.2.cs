/*
 * Holds a fixed, read-only catalogue of short in-game guidance texts, one entry for each gameplay
 * topic. Each entry pairs a lowercase topic key with the same advice written in English, Turkish
 * and French. The list is built once, when the static class is initialized, and nothing in this
 * class changes it afterwards. No lookup method is provided, so callers read `All` and pick
 * entries by key or by position.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Short, product-owned explanations of already implemented mechanics.
/// </summary>
public static class ChapterGuidanceCatalog
{
    /// <summary>
    /// The getter returns the same thirteen-entry array on every call, in the order written below.
    /// Every entry passes its arguments in the same order: the key, then the English, Turkish and
    /// French texts. All thirteen keys are distinct. A new topic should keep that argument order
    /// and use a key that no other entry uses, so that a search by key still finds exactly one
    /// match. Reordering entries changes the index at which each topic appears.
    /// </summary>
    public static IReadOnlyList<ChapterGuidance> All { get; } = new[]
    {
        new ChapterGuidance("attack", "Attacks commit you briefly. Strike after an enemy misses, then use its recovery window.",
            "Saldırılar sizi kısa süreliğine harekete bağlar. Düşman ıskaladıktan sonra vurun ve toparlanma süresini kullanın.",
            "Une attaque vous engage brièvement. Frappez après un coup manqué et profitez du temps de récupération."),
        new ChapterGuidance("resources", "Keep energy for an escape and mana for recovery. Constant skill use can leave you exposed.",
            "Kaçmak için enerji, iyileşmek için mana saklayın. Sürekli beceri kullanmak sizi savunmasız bırakabilir.",
            "Gardez de l'énergie pour fuir et du mana pour vous soigner. Enchaîner les compétences peut vous exposer."),
        new ChapterGuidance("healing", "Mending Circle heals you and four nearby friends. Walls interrupt healing; enter the same room.",
            "Şifa Çemberi sizi ve yakındaki dört dostu iyileştirir. Duvarlar iyileşmeyi keser; aynı odaya girin.",
            "Le Cercle de soin vous soigne avec quatre alliés proches. Les murs bloquent le soin : entrez dans la même pièce."),
        new ChapterGuidance("training", "Training improves your character. Compare your resources and equipment before taking on a stronger group.",
            "Eğitim karakterinizi geliştirir. Daha güçlü bir grupla savaşmadan önce kaynaklarınızı ve ekipmanınızı karşılaştırın.",
            "L'entraînement améliore votre personnage. Comparez vos ressources et votre équipement avant un combat plus difficile."),
        new ChapterGuidance("roles", "Pursuers catch runners, archers control open lanes, and leaders protect their soldiers. Choose your first target.",
            "Takipçiler kaçanları yakalar, okçular açık yolları tutar, liderler askerlerini korur. İlk hedefinizi dikkatle seçin.",
            "Les poursuivants rattrapent les fuyards, les archers tiennent les passages dégagés et les chefs protègent leurs soldats."),
        new ChapterGuidance("webs", "Dodge a web before it lands. A web patch slows everyone hostile inside it; overlapping webs do not multiply the slow.",
            "Ağ yere düşmeden kaçının. Ağ alanı içindeki düşmanları yavaşlatır; üst üste ağlar yavaşlatmayı çarpmaz.",
            "Évitez la toile avant son impact. Une zone de toile ralentit les ennemis ; les toiles superposées ne multiplient pas l'effet."),
        new ChapterGuidance("exits", "A road marker shows the only exit to its destination. The Undercroft stair and Redoubt expedition have separate entrances.",
            "Yol işareti, hedef bölgeye giden tek çıkışı gösterir. Yeraltı merdiveni ve Redoubt seferinin ayrı girişleri vardır.",
            "Le repère routier indique l'unique sortie vers sa destination. Le souterrain et l'expédition ont leurs propres entrées."),
        new ChapterGuidance("gates", "A fallen Captain opens the passage for everyone. Your completed chapter remains yours when the Watch returns.",
            "Yenilen Kaptan geçidi herkese açar. Muhafızlar döndüğünde tamamladığınız bölüm kaybolmaz.",
            "Un capitaine vaincu ouvre le passage à tous. Votre chapitre reste accompli quand la garde revient."),
        new ChapterGuidance("contribution", "Damage, effective healing and damage actually prevented can earn encounter credit. Overhealing does not count.",
            "Hasar, etkili iyileştirme ve gerçekten önlenen hasar karşılaşma katkısı sayılabilir. Gereksiz iyileştirme sayılmaz.",
            "Les dégâts, les soins effectifs et les dégâts réellement évités peuvent compter. Les soins excédentaires ne comptent pas."),
        new ChapterGuidance("crafting", "Use the Field Forge for equipment and the Hideworker for dressings. Recipes show exactly which materials are consumed.",
            "Ekipman için Sahra Ocağı'nı, sargılar için Deri İşçisi'ni kullanın. Tarifler tüketilecek malzemeleri gösterir.",
            "Utilisez la forge pour l'équipement et le tanneur pour les pansements. Les recettes indiquent les matériaux consommés."),
        new ChapterGuidance("inventory", "Compare complete equipment sets. A little less damage may buy enough health or resources to survive another exchange.",
            "Ekipman setlerini bütün olarak karşılaştırın. Biraz daha az hasar, bir sonraki çatışmayı atlatacak sağlık veya kaynak sağlayabilir.",
            "Comparez les ensembles complets. Un peu moins de dégâts peut vous donner la santé ou les ressources nécessaires pour survivre."),
        new ChapterGuidance("building", "Building is optional. Check placement, ownership and material costs; repair after combat or dismantle your own work.",
            "İnşa etmek isteğe bağlıdır. Yerleşimi, sahipliği ve maliyeti kontrol edin; savaştan sonra onarın veya kendi yapınızı sökün.",
            "Construire est facultatif. Vérifiez l'emplacement, la propriété et le coût ; réparez après le combat ou démontez vos constructions."),
        new ChapterGuidance("pursuit", "A hunter can catch you on open ground. Corners and well-timed movement skills can break pursuit.",
            "Bir avcı sizi açık arazide yakalayabilir. Köşeler ve zamanında kullanılan hareket becerileri takibi kırabilir.",
            "Un chasseur peut vous rattraper à découvert. Les angles et les déplacements bien placés peuvent rompre la poursuite."),
    };
}
