/*
 * Checks JobPart.changeJobState as a guarded state machine: each allowed pair must move the job to
 * the target state, each refused pair must leave the state as it was, and a new JobPart must start
 * at INVALID.
 */
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    public class JobStateTests
    {
        [Theory]
        [InlineData(JobState.INVALID, JobState.CREATED)]
        [InlineData(JobState.CREATED, JobState.CONVERTING)]
        [InlineData(JobState.CONVERTING, JobState.CONVERTED)]
        [InlineData(JobState.CONVERTING, JobState.CREATED)]
        [InlineData(JobState.CONVERTED, JobState.SUBMITTING)]
        [InlineData(JobState.SUBMITTING, JobState.SUBMITTED)]
        [InlineData(JobState.SUBMITTING, JobState.CONVERTED)]
        [InlineData(JobState.CONVERSION_FAILED, JobState.SUBMITTING)]
        [InlineData(JobState.SUBMITTING, JobState.SUBMITTED_CONVERSION_FAILED)]
        [InlineData(JobState.SUBMITTING, JobState.SUBMIT_FAILED_CONVERSION_FAILED)]
        [InlineData(JobState.CREATED, JobState.SUBMIT_FAILED)]
        public void AllowedTransitionsChangeTheState(JobState from, JobState to)
        {
            // The object initializer sets state directly rather than through changeJobState, so
            // each row can start from any state, including ones the machine could not reach on its
            // own.
            JobPart job = new JobPart { state = from };
            job.changeJobState(to);
            Assert.Equal(to, job.state);
        }

        [Theory]
        [InlineData(JobState.CONVERTED, JobState.CREATED)]
        [InlineData(JobState.CREATED, JobState.SUBMITTING)]
        [InlineData(JobState.SUBMITTED, JobState.CONVERTING)]
        [InlineData(JobState.CONVERTED, JobState.SUBMITTED_CONVERSION_FAILED)]
        [InlineData(JobState.SUBMITTED, JobState.CONVERSION_FAILED)]
        [InlineData(JobState.INVALID, JobState.INVALID)]
        public void RefusedTransitionsKeepTheState(JobState from, JobState to)
        {
            JobPart job = new JobPart { state = from };
            job.changeJobState(to);
            // A refused transition shows up only as the unchanged state, and any exception would
            // fail the test, so changeJobState has to ignore a refused request without throwing.
            Assert.Equal(from, job.state);
        }

        [Fact]
        public void NewJobStartsInvalid()
        {
            Assert.Equal(JobState.INVALID, new JobPart().state);
        }
    }
}
