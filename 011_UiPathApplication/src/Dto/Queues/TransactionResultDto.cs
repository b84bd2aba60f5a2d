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

        public string DeferDate { get; set; }

        public string DueDate { get; set; }
    }
}
