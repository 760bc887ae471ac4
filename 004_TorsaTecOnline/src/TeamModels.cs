using System.Collections.Generic;

namespace TorsaTec.Online;

/// <summary>
/// 六人组队赛道（七色将 Mods 的各个变化形式）展示在 <c>/team.html</c> 的赛道卡片。
/// 同一个赛道会出现五次（每个种族各一份），各自有独立的种子与组合，但代表的是同一个影子/血脉/技巧变化形式。
/// </summary>
/// <param name="Start">初始状态，如 Standard / Bug Catcher / Hiker /…</param>
/// <param name="Species">种族，如 Rufflet</param>
/// <param name="Grade">单场成绩，如 S(7800)</param>
/// <param name="Score">成绩的星星数值，用于排序。</param>
/// <param name="StatTotal">最终六维总点数</param>
/// <param name="Style">技巧变化，如 Double Down</param>
/// <param name="Shiny">随机出的赛道是否也带闪光。</param>
/// <param name="Build">血脉配置，如 Evolved</param>
public sealed record TeamRacer(
	ulong Seed,
	string Start,
	string Species,
	string Grade,
	int Score,
	int StatTotal,
	string Style,
	bool Shiny,
	string Build);

/// <summary>一个影子的展示槽位。</summary>
/// <param name="Seed">默认那次的种子。</param>
/// <param name="Start">默认那次的初始状态。</param>
/// <param name="Species">默认那次的种族。</param>
/// <param name="Grade">默认那次的成绩。</param>
/// <param name="Style">默认那次的技巧。</param>
/// <param name="Moves">默认那次的技能。</param>
/// <param name="Shiny">默认那次的种族是否闪光。</param>
/// <param name="Problem">赛道的展示问题；没有问题时为 null。</param>
/// <param name="ProblemCode">问题分类码；没有问题时为 null。</param>
/// <param name="ProblemArgs">问题分类码对应的详细数据；没有问题时为 null。</param>
public sealed record TeamSlot(
	string Distance,
	ulong Seed,
	string Start,
	string Species,
	string Grade,
	string Style,
	string[]? Moves = null,
	bool Shiny = false,
	string? Problem = null,
	string? ProblemCode = null,
	Dictionary<string, string>? ProblemArgs = null);

/// <summary>一个队伍赛槽位的选择。</summary>
/// <param name="Distance">槽位 ID。</param>
/// <param name="Seed">这个槽位里某次具体赛道的种子。</param>
/// <param name="Start">该赛道的初始状态。</param>
/// <param name="Style">该赛道的技巧；可不填。</param>
/// <param name="Moves">该赛道的技能；可不填。</param>
public sealed record TeamSlotPick(
	string Distance,
	ulong Seed,
	string Start,
	string? Style = null,
	string[]? Moves = null);

/// <summary>一整批队伍赛槽位选择请求。</summary>
public sealed record TeamRequest(TeamSlotPick[] Slots);

/// <summary>一条赛道的基础信息。</summary>
/// <param name="Distance">赛道名称，如 "S9AF"。</param>
/// <param name="Course">赛道环境，如 "Sycamore Trail - Starter"。</param>
/// <param name="Name">赛道原名。</param>
/// <param name="Length">赛道长度，单位 m。</param>
public sealed record TeamCourse(string Distance, string Course, string Name, int Length);
