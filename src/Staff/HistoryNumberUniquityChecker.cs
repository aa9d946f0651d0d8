/*
 * Decides whether a case's history number is free within the shift containing its start date,
 * where shifts run from 07:40 to 07:40 the next day. Check computes that window and then looks for
 * another non-removed case with the same number and Ad flag.
 */
namespace Ambulance.Staff {
	using System;
	using System.Linq;
	using Dapper;

	using Ambulance.BaseClasses;

	class HistoryNumberUniquityChecker {
		const string Query = "select Id from Cases where HistoryNumber=@HistoryNumber and StartDate>=@LowerDate and StartDate<@UpperDate and IsRemoved=0 and AdHistoryNumber=@Ad";

		private Case _case;
		private static TimeSpan SplitDate = new TimeSpan(7, 40, 0);
		private DateTime _lowerBoundary;
		private DateTime _upperBoundary;

		public HistoryNumberUniquityChecker(Case @case) {
			_case = @case;
		}

		private void CalculateBoundaries() {
			// A case started before 07:40 belongs to the previous day's shift, so 03:00 on the 5th
			// falls between the 4th 07:40 and the 5th 07:40.
			var startDate = _case.StartDate.TimeOfDay < SplitDate ? _case.StartDate.AddDays(-1) : _case.StartDate;
			_lowerBoundary = new DateTime(startDate.Year, startDate.Month, startDate.Day).Add(SplitDate);
			_upperBoundary = _lowerBoundary.AddDays(1);
		}
		public bool Check() {
			CalculateBoundaries();
			int findedCase=0;
			using(var worker = new AmbWorker()) {
				findedCase = worker.Connection.Query<int>(Query, new { HistoryNumber = _case.HistoryNumber, LowerDate = _lowerBoundary, UpperDate = _upperBoundary, Ad = _case.AdHistoryNumber }).FirstOrDefault(id => id != _case.Id);
			}
			// The case's own id is skipped, and FirstOrDefault yields 0 when no other case
			// matches, giving true.
			return (findedCase == _case.Id || findedCase==0);
		}
	}
}
