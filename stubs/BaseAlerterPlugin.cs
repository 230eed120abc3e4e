// Stand-in for the TechHub SDK: the alerter plug-in base class. It also runs the host's evaluation loop (Evaluate).
using System.Reflection;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>What a round reports: an alert raised with its payload, an alert cleared (no payload, no error), or an error.</summary>
    public record AlertReport(string AlertId, ItemId ItemId, object? Payload, string? Error);

    /// <summary>Base of the alerter plug-ins: registered alerts, their raised state, and the host's round.</summary>
    public abstract class BaseAlerterPlugin
    {
        private readonly List<(string Id, Func<Func<Type, object>, List<object>, ItemId, List<ItemId>> Run)> alerts = new();
        private readonly HashSet<(string, ItemId)> raised = new();
        private readonly List<AlertReport> reports = new();
        private string current = "";

        protected BaseAlerterPlugin()
        {
        }

        protected BaseAlerterPlugin(string shortName)
        {
        }

        /// <summary>Registers an alert run per item: process raises what it finds, clear returns what it cleared.</summary>
        protected void AddAlert<TDependencies, TParameters, TAlert>(string id, string name,
            Func<TParameters, TDependencies, (List<ItemId>, List<ItemId>)> process,
            Func<TParameters, TDependencies, List<ItemId>> clear)
        {
            alerts.Add((id, (resolve, samples, item) =>
            {
                var parameters = (TParameters)resolve(typeof(TParameters));
                var dependencies = (TDependencies)Fill(typeof(TDependencies), samples);
                process(parameters, dependencies);
                return clear(parameters, dependencies);
            }));
        }

        /// <summary>Registers an alert run per item: precondition met, the item's preprocessed entry is raised; not met, it is cleared.</summary>
        protected void AddAlert<TDependencies, TParameters, TAlert>(string id, string name,
            Func<TParameters, TDependencies, bool> checkPrecondition,
            Func<TParameters, TDependencies, KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>>, AlertDatatypeItem<TAlert>> preprocess)
        {
            alerts.Add((id, (resolve, samples, item) =>
            {
                var parameters = (TParameters)resolve(typeof(TParameters));
                var dependencies = (TDependencies)Fill(typeof(TDependencies), samples);
                if (!checkPrecondition(parameters, dependencies))
                {
                    return raised.Remove((id, item)) ? [item] : [];
                }
                Alert([preprocess(parameters, dependencies, Group<SmartDynamicInfo>(samples).First())]);
                return [];
            }));
        }

        /// <summary>Marks the items' alert raised and reports them; returns (newly raised, already raised).</summary>
        protected (List<ItemId>, List<ItemId>) Alert<T>(IEnumerable<AlertDatatypeItem<T>> items)
        {
            var (added, already) = (new List<ItemId>(), new List<ItemId>());
            foreach (var item in items)
            {
                (raised.Add((current, item.ItemId)) ? added : already).Add(item.ItemId);
                reports.Add(new AlertReport(current, item.ItemId, item.Data, null));
            }
            return (added, already);
        }

        /// <summary>Clears the items of <paramref name="clear"/> that were raised and returns them; <paramref name="normal"/> stays raised.</summary>
        protected List<ItemId> Clear<T>(IEnumerable<AlertDatatypeItem<T>> normal, IEnumerable<AlertDatatypeItem<T>> clear)
        {
            return clear.Select(a => a.ItemId).Where(item => raised.Remove((current, item))).ToList();
        }

        protected static bool StringContainsAnyOf(string? value, IEnumerable<string> candidates, StringComparison comparison)
        {
            return value != null && candidates.Any(candidate => value.Contains(candidate, comparison));
        }

        /// <summary>
        /// The host's round: runs each [AlertMethod] for all items, then each registered alert per item,
        /// and returns what they report.
        /// </summary>
        /// <param name="samples">The collected samples, each a <see cref="CollectionSample{T}"/></param>
        /// <param name="parameters">Gives the configured parameters of a parameters type</param>
        public List<AlertReport> Evaluate(IEnumerable<object> samples, Func<Type, object> parameters)
        {
            reports.Clear();
            var all = samples.ToList();
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Where(m => m.IsDefined(typeof(AlertMethodAttribute))))
            {
                Report(method.Name, ItemId.All, () =>
                {
                    var types = method.GetParameters();
                    object[] arguments = [ItemId.All, parameters(types[1].ParameterType), Fill(types[2].ParameterType, all), CancellationToken.None];
                    var result = (IEnumerable<object>?)method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                    foreach (dynamic alert in result ?? [])
                    {
                        reports.Add(new AlertReport(method.Name, (ItemId)alert.ItemId, (object)alert.Data, null));
                    }
                });
            }
            var items = all.GroupBy(ItemOf).ToList();
            foreach (var (id, run) in alerts)
            {
                current = id;
                foreach (var item in items)
                {
                    Report(id, item.Key, () => reports.AddRange(run(parameters, item.ToList(), item.Key)
                        .Select(cleared => new AlertReport(id, cleared, null, null))));
                }
            }
            return reports.ToList();
        }

        private void Report(string id, ItemId item, Action evaluate)
        {
            try
            {
                evaluate();
            }
            catch (DtpExceptionOutputException e)
            {
                reports.Add(new AlertReport(id, item, null, e.Message));
            }
        }

        private static ItemId ItemOf(object sample) => ((dynamic)sample).ItemId;

        /// <summary>Fills each property of a dependencies type from the samples of its datatype.</summary>
        private static object Fill(Type type, List<object> samples)
        {
            var dependencies = Activator.CreateInstance(type, true)!;
            foreach (var property in type.GetProperties())
            {
                var sample = property.PropertyType;
                while (sample.GetGenericTypeDefinition() != typeof(CollectionSample<>))
                {
                    sample = sample.GetGenericArguments().Last();
                }
                var fill = property.PropertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>) ? nameof(Group) : nameof(Samples);
                property.SetValue(dependencies, typeof(BaseAlerterPlugin).GetMethod(fill, BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(sample.GetGenericArguments()).Invoke(null, [samples]));
            }
            return dependencies;
        }

        private static List<CollectionSample<T>> Samples<T>(List<object> samples) => samples.OfType<CollectionSample<T>>().ToList();

        /// <summary>One entry per item, newest sample first.</summary>
        private static Dictionary<ItemId, IOrderedEnumerable<CollectionSample<T>>> Group<T>(List<object> samples)
        {
            return Samples<T>(samples).GroupBy(s => s.ItemId).ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.Timestamp));
        }
    }
}
