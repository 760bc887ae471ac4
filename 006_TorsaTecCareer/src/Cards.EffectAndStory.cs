/*
 * Records for card effects and story rewards. Effects check themselves against an expected kind,
 * and story lines turn their fields into tooltip text through CareerText format keys.
 */
using System;
namespace TorsaTec.Career;
public sealed record CardEffect(string Kind,int Value,int From=1,string? Stat=null,string? Skill=null){
    /// <summary>What is wrong with this effect where a <paramref name="kind"/> goes: another kind, no value, a kick without a stat.</summary>
    public IEnumerable<string> Validate(string kind){
        // Validate is an iterator, so an empty sequence means the effect passes. The checks are
        // independent, so one effect can yield several messages.
        if(Kind!=kind) yield return $"a {Kind} where a {kind} goes";
        if(Value<=0) yield return $"{Kind} value {Value} isn't above 0";
        // Stat is matched case-insensitively against the Stat enum, and a null Stat fails the
        // parse.
        if(Kind==CardEffects.Kick&&!Enum.TryParse(Stat,true,out TorsaTec.Career.Stat _)) yield return $"kick without a stat ('{Stat}')";
    }
}
public sealed record CardStory(string? Gold=null,string? Gate=null,string? Fallback=null,string? ChoiceGold=null,string[]? Whites=null,string? White=null,string? Star=null);
public sealed record CardStoryRules(int Gold=3,int White=3,int Fallback=3,int Success=70,int SecondGold=6){
    /// <summary>
    /// Off zeroes the Gold, White and Fallback counts but keeps Success and SecondGold at their
    /// defaults.
    /// </summary>
    public static readonly CardStoryRules Off=new(0,0,0,70,6);
}
public sealed record CardStoryLine(string Skill,bool Gold,int Levels,int From,bool On,string? Gate=null,string? Fallback=null,int FallbackLevels=0,int Chance=100,bool Second=false){
    public string Tip(Func<string,string> name,int step=3){
        // An empty string means no fallback, and the switch below uses that to pick a key without
        // fallback text.
        var fallback=Fallback is not null&&FallbackLevels>0?
            CareerText.Format("cards.story.fallback",("skill",name(Fallback)),("levels",FallbackLevels)):"";
        // Second takes precedence over any Gate, and a null or unknown Gate uses the plain key.
        return Second?
        CareerText.Format("cards.story.second",("bond",From),("step",step),("levels",Levels)):Gate switch{
        "success" when fallback.Length==0=>
            CareerText.Format("cards.story.success",("step",step),("chance",Chance)),
        "success"=>CareerText.Format("cards.story.success-fallback",("step",step),("chance",Chance),("fallback",fallback)),
        "choice" when fallback.Length==0=>CareerText.Format("cards.story.choice",("step",step)),
        "choice"=>CareerText.Format("cards.story.choice-fallback",("step",step),("fallback",fallback)),
        _=>CareerText.Format("cards.story.plain",("step",step),("levels",Levels))
    };
    }
}
public sealed record StoryHint(string Skill,int Levels,bool Gold);
