/*
 * The result of one transaction: a success flag, an optional processing exception, output values,
 * new defer and due dates, and progress text.
 */
using System;
using System.Collections.Generic;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Dto.Queues
{
    public class TransactionResultDto
    {
        public bool IsSuccessful { get; set; }

        public ProcessingExceptionDto ProcessingException { get; set; }

        public QueueItemOutput Output { get; set; }

        public DateTime? DeferDate { get; set; }

        public DateTime? DueDate { get; set; }

        public string Progress { get; set; }
    }
}
