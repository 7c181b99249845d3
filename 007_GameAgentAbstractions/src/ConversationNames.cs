/*
 * Matches a typed recipient name against known recipients. Both sides are normalised the same way,
 * and exact matches win. Otherwise the nearest names within a small edit distance are returned,
 * with ties kept.
 */
using System.Text;

namespace GameAgent.Abstractions;

public static class ConversationNames{
	public static string Normalize(string value){
		// Trim runs before TrimStart('@'), so " @alice  smith " becomes "ALICE SMITH" once the
		// split and join collapse the spaces.
		string normalized=(value??"").Normalize(NormalizationForm.FormKC).Trim().TrimStart('@');
		string[] parts=normalized.Split((char[])null!,StringSplitOptions.RemoveEmptyEntries);
		return string.Join(' ',parts).ToUpperInvariant();
	}
	public static IReadOnlyList<ConversationRecipient> Match(string query,IEnumerable<ConversationRecipient> recipients){
		string normalized=Normalize(query);
		// An empty or blank query matches nobody rather than everyone.
		if(normalized.Length==0)return [];
		ConversationRecipient[] recipientList=recipients.ToArray();
		ConversationRecipient[] exact=recipientList.Where(r=>Normalize(r.Name)==normalized).ToArray();
		if(exact.Length!=0)return exact;
		// Queries up to six characters allow one edit; "ALEXANDER" allows two.
		int limit=normalized.Length<=6?1:2;
		var ranked=recipientList.Select(r=>(Recipient:r,Distance:Distance(normalized,Normalize(r.Name))))
			.Where(r=>r.Distance<=limit)
			.OrderBy(r=>r.Distance)
			.ToArray();
		// Every recipient tied at the smallest distance is returned, so an ambiguous query yields
		// several.
		return ranked.Length==0?[]:ranked.Where(r=>r.Distance==ranked[0].Distance).Select(r=>r.Recipient).ToArray();
	}
	static int Distance(string a,string b){
		// int.MaxValue always exceeds the limit, so names over 80 characters never fuzzy-match.
		if(a.Length>80||b.Length>80)return int.MaxValue;
		int[] previous=Enumerable.Range(0,b.Length+1).ToArray();
		for(int i=1;i<=a.Length;i++){
			int diagonal=previous[0];
			previous[0]=i;
			for(int j=1;j<=b.Length;j++){
				int oldPrevious=previous[j];
				// Single-row Levenshtein: previous[j] is deletion, previous[j-1] insertion, and
				// diagonal substitution or match.
				previous[j]=Math.Min(Math.Min(previous[j]+1,previous[j-1]+1),diagonal+(a[i-1]==b[j-1]?0:1));
				diagonal=oldPrevious;
			}
		}
		return previous[b.Length];
	}
}
